/*
 * Stands in for a QI-100 HMI (object 5) with a QN-100 sensor (object 10, "@A") attached; it is
 * not the device and only answers the text commands the program sends, on 127.0.0.1 only. Each
 * command line ends with CR and gets reply lines ending with CR LF: a payload, ">" for a write,
 * "!1" for an unknown command and "!2" for a bad argument. State is shared by all connections.
 * "boot" puts the HMI or sensor into its boot loader and drops the link (the unit resets); the boot
 * loader answers X1, X2, S0/S1/S2/S9 and X3, and after X3 the unit reports the version text found
 * in the programmed data. "ptmode T 1 S" routes the link's unprefixed commands to the sensor.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace BriveRen.StandIn;

public sealed class StandInDevice : IDisposable
{
    private sealed class Unit(string version, string bootVersion)
    {
        public string Version = version;
        public readonly string BootVersion = bootVersion;
        public bool InBoot;
        public readonly SortedDictionary<uint, byte> Image = [];
    }

    private readonly object _lock = new();
    private readonly Unit _hmi = new("QI100 HMI v1.0.0", "QI100 BL v1.0");
    private readonly Unit _sensor = new("QN100 v1.0.0", "QN100 BL v1.0");
    private readonly List<string> _products = ["Wheat", "Corn"];
    private readonly string[] _measurementNames = ["Moisture", "Protein", "Oil", "Grain Temp"];
    private readonly string[] _units = ["%", "%", "%", "C"];
    private readonly List<TcpClient> _clients = [];
    private string _ident = "QI-100 Line 1";
    private int _decimalPrecision = 2;
    private int _selectedProduct;
    private TcpListener? _listener;

    /// <summary>When set, X2 ends with "eN" instead of "Erase Complete".</summary>
    public int? EraseErrorCode { get; set; }

    /// <summary>Listens on 127.0.0.1; port 0 picks a free port. Returns the bound port.</summary>
    public int Start(int port = 0)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        _ = AcceptLoopAsync(_listener);
        return ((IPEndPoint)_listener.LocalEndpoint).Port;
    }

    public void Stop()
    {
        _listener?.Stop();
        lock (_lock)
        {
            _clients.ForEach(c => c.Dispose());
            _clients.Clear();
        }
    }

    public void Dispose() => Stop();

    private async Task AcceptLoopAsync(TcpListener listener)
    {
        try
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                lock (_lock)
                    _clients.Add(client);
                _ = ServeAsync(client);
            }
        }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
        {
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using var _ = client;
        var stream = client.GetStream();
        var line = new StringBuilder();
        var buffer = new byte[4096];
        var bridge = false;
        try
        {
            int read;
            while ((read = await stream.ReadAsync(buffer)) > 0)
            {
                foreach (var c in Encoding.Latin1.GetString(buffer, 0, read))
                {
                    if (c != '\r' && c != '\n')
                    {
                        line.Append(c);
                        continue;
                    }

                    if (line.Length == 0)
                        continue;

                    string[] reply;
                    bool close;
                    lock (_lock)
                        reply = Handle(line.ToString(), ref bridge, out close);
                    line.Clear();
                    await stream.WriteAsync(Encoding.Latin1.GetBytes(string.Concat(reply.Select(r => r + "\r\n"))));
                    if (close)
                        return;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
        }
        finally
        {
            lock (_lock)
                _clients.Remove(client);
        }
    }

    private string[] Handle(string line, ref bool bridge, out bool close)
    {
        close = false;
        var unit = _hmi;
        if (line.StartsWith('@') && line.Length > 1)
        {
            var address = char.IsDigit(line[1]) ? line[1] - '0' : line[1] - 'A' + 10;
            unit = address switch { 5 => _hmi, 10 => _sensor, _ => null };
            line = line[2..];
        }
        else if (bridge && !line.StartsWith("ptmode", StringComparison.Ordinal))
        {
            unit = _sensor;
        }

        var space = line.IndexOf(' ');
        var command = space < 0 ? line : line[..space];
        var arg = space < 0 ? null : line[(space + 1)..];
        if (unit is null)
            return ["!1"];
        if (unit.InBoot)
            return BootLoader(unit, command, line, out close);
        if (command == "boot")
        {
            unit.InBoot = true;
            unit.Image.Clear();
            close = true;
            return [">"];
        }

        if (unit == _sensor)
            return [Sensor(command, arg)];

        switch (command, arg)
        {
            case ("info", null):
                return [$"5;10;QN-100;{_hmi.Version}"];
            case ("ident", null):
                return [_ident];
            case ("ident", { } name) when name.Trim().Length > 0:
                _ident = name;
                return [">"];
            case ("decprc", null):
                return [_decimalPrecision.ToString(CultureInfo.InvariantCulture)];
            case ("decprc", { } value) when int.TryParse(value, out var precision) && precision is >= 1 and <= 3:
                _decimalPrecision = precision;
                return [">"];
            case ("dstats", null):
                return ["1"];
            case ("ptmode", { } value) when value.Split(' ') is [_, var enable, ..] && enable is "0" or "1":
                bridge = enable == "1";
                return [">"];
            default:
                return [command is "info" or "ident" or "decprc" or "dstats" or "ptmode" ? "!2" : "!1"];
        }
    }

    private string Sensor(string command, string? arg)
    {
        var args = arg?.Split(' ', 2) ?? [];
        var index = args.Length > 0 && int.TryParse(args[0], out var i) ? i : -1;
        switch (command, args.Length)
        {
            case ("info", 0):
                return $"10;QN-100;{_sensor.Version}";
            case ("ccnt", 0):
                return _products.Count.ToString(CultureInfo.InvariantCulture);
            case ("cname", 1) when index >= 0 && index < _products.Count:
                return _products[index];
            case ("cname", 2) when index >= 0 && index < _products.Count && args[1].Trim().Length > 0:
                _products[index] = args[1];
                return ">";
            case ("cinx", 0):
                return _selectedProduct.ToString(CultureInfo.InvariantCulture);
            case ("cinx", 1) when index >= 0 && index < _products.Count:
                _selectedProduct = index;
                return ">";
            case ("newcal", 0):
                _products.Add($"Product {_products.Count + 1}");
                return ">";
            case ("men", 0):
                return "9";
            case ("mname", 1) when index is >= 0 and < 4:
                return _measurementNames[index];
            case ("units", 1) when index is >= 0 and < 4:
                return _units[index];
            case ("tname", 0):
                return _measurementNames[3];
            case ("drybas", 0):
                return "1";
            case ("gmode", 0):
                return "1";
            case ("omode", 0):
                return "2";
        }

        var limit = Array.IndexOf(["targ", "alelo", "alehi", "alrlo", "alrhi", "rnglo", "rnghi"], command);
        if (limit >= 0 && args is [_, var m] && index >= 0 && index < _products.Count && m is "0" or "1" or "2" or "3")
            return (new[] { 12.5f, 11f, 14f, 10f, 15f, 0f, 30f }[limit] + index).ToString(CultureInfo.InvariantCulture);
        return limit >= 0 || command is "cname" or "cinx" or "mname" or "units" ? "!2" : "!1";
    }

    private string[] BootLoader(Unit unit, string command, string line, out bool close)
    {
        close = false;
        if (command is "info" or "X1")
            return [unit.BootVersion];
        switch (line.Length > 1 ? line[..2] : line)
        {
            case "X2":
                unit.Image.Clear();
                return EraseErrorCode is { } code
                    ? ["Flash Block Erase C000", $"e{code}"]
                    : ["Flash Block Erase C000", "Flash Block Erase E000", "Erase Complete"];
            case "S0":
                return ["OK"];
            case "S1" or "S2":
                var bytes = line.Length % 2 == 0 && line[2..].All(char.IsAsciiHexDigit) ? Convert.FromHexString(line[2..]) : [];
                if (bytes.Length < 5 || bytes.Sum(b => b) % 256 != 255)
                    return ["Checksum Error"];
                var addressLength = line[1] == '1' ? 2 : 3;
                var address = bytes[1..(1 + addressLength)].Aggregate(0u, (a, b) => (a << 8) | b);
                for (var i = 1 + addressLength; i < bytes.Length - 1; i++)
                    unit.Image[address++] = bytes[i];
                return ["OK"];
            case "S9":
                return ["Programming Complete"];
            case "X3":
                unit.InBoot = false;
                unit.Version = ProgrammedVersion(unit) ?? unit.Version;
                close = true;
                return [">"];
            default:
                return ["!1"];
        }
    }

    /// <summary>The version text in the programmed bytes, up to the first NUL or 0xFF.</summary>
    private static string? ProgrammedVersion(Unit unit)
    {
        var text = new StringBuilder();
        uint? next = null;
        foreach (var (address, value) in unit.Image)
        {
            if (next is not null && address != next)
                text.Append('\0');
            text.Append((char)value);
            next = address + 1;
        }

        var match = Regex.Match(text.ToString(), "(QI100 HMI v|QN100 v)[^\0\xFF]*");
        return match.Success ? match.Value : null;
    }
}
