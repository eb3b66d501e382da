/*
 * Marks settings options that the connected firmware can't handle and explains why. Requirement
 * builds localized "requires firmware X or later" texts, which the public message helpers return.
 * Apply then either restores a row's control, or stores such a text on the row as an attached
 * value, blocks hit testing on the control and sets tooltips. Each row is hooked once for left
 * mouse-up, and OnRowClick turns a stored message into a tooltip at the mouse, with the shared
 * _clickTip field keeping just one such tip open.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BriveRen.Localization;

namespace BriveRen.Settings;

/// 为不兼容当前固件的设置项提供不可交互控件 + 单击提示。
internal static class FirmwareSupportHint
{
    /// <summary>
    /// OnRowClick reads this; if it is absent or empty, a click on the row shows nothing.
    /// </summary>
    private static readonly DependencyProperty MessageProperty = DependencyProperty.RegisterAttached(
        "Message",
        typeof(string),
        typeof(FirmwareSupportHint));

    /// <summary>
    /// Set once per row so that repeated Apply calls don't stack click handlers.
    /// </summary>
    private static readonly DependencyProperty HookedProperty = DependencyProperty.RegisterAttached(
        "Hooked",
        typeof(bool),
        typeof(FirmwareSupportHint));

    private static ToolTip? _clickTip;

    public static string DryBasis()
    {
        return Loc.Format(
            "NotSupportedRequires",
            Loc.Format("FirmwareQnOrLater", "2.25"));
    }

    /// <summary>
    /// Passing true adds a second version to the text: Requirement("2.24", "2.11") uses the
    /// two-version format instead of the single-version one.
    /// </summary>
    public static string GateMode(bool viaQiHmi)
    {
        return Requirement("2.24", viaQiHmi ? "2.11" : null);
    }

    public static string OutputMode(bool viaQiHmi)
    {
        return Requirement("2.23", viaQiHmi ? "2.11" : null);
    }

    public static string DisplayStats()
    {
        return Requirement("2.25", "2.15");
    }

    public static void Apply(
        FrameworkElement row,
        FrameworkElement control,
        bool supported,
        string unsupportedMessage,
        string? enabledTooltip = null,
        bool fadeWhenUnsupported = false)
    {
        // The row is hooked on both paths, so a row that later becomes supported keeps the
        // handler, but its cleared message makes clicks do nothing.
        EnsureHooked(row);

        // Grid 等面板的标签/占位往往没有 Background，WPF 不会把命中测试传到面板上；
        // 用透明背景保证 ToolTip 与单击提示在白色标签上也能弹出。
        if (row is Panel panel && panel.Background is null)
        {
            panel.Background = Brushes.Transparent;
        }

        if (supported)
        {
            row.ClearValue(MessageProperty);
            row.ToolTip = null;
            control.ToolTip = enabledTooltip;
            control.IsHitTestVisible = true;
            control.ClearValue(UIElement.OpacityProperty);
            ToolTipService.SetShowOnDisabled(control, false);
            if (enabledTooltip is null)
            {
                control.ClearValue(FrameworkElement.CursorProperty);
            }
            else
            {
                control.Cursor = Cursors.Hand;
            }
            return;
        }

        row.SetValue(MessageProperty, unsupportedMessage);
        row.ToolTip = unsupportedMessage;
        control.ToolTip = unsupportedMessage;
        control.Cursor = Cursors.Arrow;
        // Once the control is no longer hit-testable, clicks over it reach the row behind it, and
        // the row shows the click tip.
        control.IsHitTestVisible = false;
        if (fadeWhenUnsupported)
        {
            control.Opacity = 0.45;
        }

        // 禁用项默认不弹 ToolTip，开启后才能看到不兼容说明。
        ToolTipService.SetShowOnDisabled(row, true);
        ToolTipService.SetShowOnDisabled(control, true);
    }

    private static string Requirement(string qnVersion, string? qiVersion)
    {
        var version = qiVersion is null
            ? Loc.Format("FirmwareQnOrLater", qnVersion)
            : Loc.Format("FirmwareQnAndQiOrLater", qnVersion, qiVersion);
        return Loc.Format("NotSupportedRequires", version);
    }

    private static void EnsureHooked(FrameworkElement row)
    {
        if (row.GetValue(HookedProperty) is true)
        {
            return;
        }

        row.SetValue(HookedProperty, true);
        // handledEventsToo lets the row see mouse-up even after a child has marked it handled.
        row.AddHandler(UIElement.MouseLeftButtonUpEvent, new MouseButtonEventHandler(OnRowClick), handledEventsToo: true);
    }

    private static void OnRowClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement row || row.GetValue(MessageProperty) is not string message || message.Length == 0)
        {
            return;
        }

        e.Handled = true;
        // Deferred through the dispatcher so the tip opens after the current mouse-up has finished
        // routing.
        row.Dispatcher.BeginInvoke(() => ShowClickTip(row, message));
    }

    private static void ShowClickTip(FrameworkElement row, string message)
    {
        // Closes any tip left from an earlier click, whichever row it belonged to.
        if (_clickTip is not null)
        {
            _clickTip.IsOpen = false;
            _clickTip = null;
        }

        // 把说明提示用 ToolTip 再挂一个保证弹出
        var tip = new ToolTip
        {
            Content = message,
            PlacementTarget = row,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Mouse,
            StaysOpen = false,
            IsOpen = true
        };
        _clickTip = tip;
    }
}
