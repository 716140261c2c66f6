// .NET Framework 4.8 lacks a few members the code calls; the Polyfill package covers the rest.
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Sockets;
using System.Text;

namespace Chess
{
    internal static class Compat
    {
        extension(Array)
        {
            public static void Clear(Array array) => Array.Clear(array, 0, array.Length);
        }

        extension(BitConverter)
        {
            public static ulong ToUInt64(Span<byte> value) => BitConverter.ToUInt64(value.ToArray(), 0);
        }

        extension(Random rng)
        {
            public void NextBytes(Span<byte> buffer)
            {
                var bytes = new byte[buffer.Length];
                rng.NextBytes(bytes);
                bytes.CopyTo(buffer);
            }
        }

        // On .NET Framework Split takes no TrimEntries; the callers split on spaces and drop empty
        // entries, which leaves nothing to trim.
        extension(StringSplitOptions)
        {
            public static StringSplitOptions TrimEntries => StringSplitOptions.None;
        }

        // Polyfill's BitOperations lacks RoundUpToPowerOf2.
        extension(System.Numerics.BitOperations)
        {
            public static ulong RoundUpToPowerOf2(ulong value)
            {
                ulong power = 1;
                while (power < value) power <<= 1;
                return power;
            }
        }

        extension(CompressionLevel)
        {
            public static CompressionLevel SmallestSize => CompressionLevel.Optimal;
        }

        extension(TcpListener listener)
        {
            public async Task<TcpClient> AcceptTcpClientAsync(CancellationToken token)
            {
                using (token.Register(listener.Stop))
                {
                    try { return await listener.AcceptTcpClientAsync().ConfigureAwait(false); }
                    catch (Exception) when (token.IsCancellationRequested) { throw new OperationCanceledException(token); }
                }
            }
        }

        // .NET Framework checks the token only when a socket read starts, so a read that is
        // already waiting ends by closing the stream.
        extension(NetworkStream stream)
        {
            public async Task<int> ReadAsync(byte[] buffer, CancellationToken token)
            {
                using (token.Register(stream.Close))
                {
                    try { return await stream.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false); }
                    catch (Exception) when (token.IsCancellationRequested) { throw new OperationCanceledException(token); }
                }
            }
        }

        extension(Process process)
        {
            public void Kill(bool entireProcessTree) => process.Kill();
        }

        // Mono's ProcessStartInfo has no StandardInputEncoding; its standard input is UTF-8 already.
        extension(ProcessStartInfo info)
        {
            public Encoding? StandardInputEncoding { get => null; set { } }
        }

        // Windows Forms on .NET Framework has no PlaceholderText: the hint is a grey label inside
        // the box, shown while the box is empty.
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<TextBox, Label> Hints = new();

        extension(TextBox box)
        {
            public string PlaceholderText
            {
                get => Hints.TryGetValue(box, out var hint) ? hint.Text : "";
                set
                {
                    if (!Hints.TryGetValue(box, out var hint))
                    {
                        hint = new Label { AutoSize = true, ForeColor = SystemColors.GrayText, Location = new Point(1, 1), Cursor = Cursors.IBeam };
                        hint.MouseDown += (_, _) => box.Focus();
                        hint.Visible = box.Text.Length == 0;
                        box.TextChanged += (_, _) => hint.Visible = box.Text.Length == 0;
                        box.Controls.Add(hint);
                        Hints.Add(box, hint);
                    }
                    hint.Text = value;
                }
            }
        }

        // .NET Framework's folder dialog has no title of its own to set (it shows Description
        // inside) and starts from SelectedPath.
        extension(FolderBrowserDialog dialog)
        {
            public bool UseDescriptionForTitle { get => false; set { } }
            public string InitialDirectory { get => dialog.SelectedPath; set => dialog.SelectedPath = value; }
        }
    }
}
