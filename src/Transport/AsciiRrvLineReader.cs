/*
 * Splits the bytes of a device link into reply lines. A line ends at CR or LF and, with VT line
 * framing, also at a vertical tab (0x0B); empty lines between terminators are dropped. Bytes that
 * have arrived after a line stay buffered for the next read.
 */
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace BriveRen.Transport.AsciiRrv;

public sealed class AsciiRrvLineReader
{
    private readonly NetworkStream _stream;
    private readonly StringBuilder _pending = new();
    private readonly byte[] _buffer = new byte[1024];

    public AsciiRrvLineReader(NetworkStream stream)
    {
        _stream = stream;
    }

    /// <summary>
    /// Returns the next non-empty line; throws IOException when the device closes the link.
    /// </summary>
    public async Task<string> ReadLineAsync(bool useVtLineFraming, CancellationToken cancellationToken)
    {
        while (true)
        {
            for (var i = 0; i < _pending.Length; i++)
            {
                var c = _pending[i];
                if (c != '\r' && c != '\n' && !(useVtLineFraming && c == '\v'))
                    continue;

                var line = _pending.ToString(0, i);
                _pending.Remove(0, i + 1);
                if (line.Length > 0)
                    return line;
                i = -1;
            }

            var read = await _stream.ReadAsync(_buffer, cancellationToken);
            if (read == 0)
                throw new IOException("The device closed the connection.");
            _pending.Append(Encoding.ASCII.GetString(_buffer, 0, read));
        }
    }

    /// <summary>
    /// Drops replies left over from an earlier command, so the next read belongs to the next one.
    /// </summary>
    public void DiscardPending()
    {
        _pending.Clear();
        while (_stream.DataAvailable)
            _stream.Read(_buffer, 0, _buffer.Length);
    }
}
