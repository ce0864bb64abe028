// Stand-in for the SVappsLAB.iRacingTelemetrySDK package's client, which no registry here serves.
// It replays an .ibt telemetry file: header, variable headers and session info YAML, then every
// sample record in order, each as one T whose fields are filled from the variables of the same name.
using System.Buffers.Binary;
using System.Globalization;
using System.Reflection;
using System.Text;
using Microsoft.Extensions.Logging;

namespace SVappsLAB.iRacingTelemetrySDK
{
    public enum ConnectState { Disconnected, Connected }

    public class ConnectStateChangedEventArgs(ConnectState state) : EventArgs
    {
        public ConnectState State { get; } = state;
    }

    public class ExceptionEventArgs(Exception exception) : EventArgs
    {
        public Exception Exception { get; } = exception;
    }

    /// <summary>
    /// The .ibt file to replay, and how many times faster than recorded.
    /// </summary>
    public class IBTOptions(string ibtFilePath, int playBackSpeedMultiplier = 1)
    {
        public string IbtFilePath { get; } = ibtFilePath;
        public int PlayBackSpeedMultiplier { get; } = playBackSpeedMultiplier;
    }

    public class TelemetryClient<T> where T : new()
    {
        private readonly IBTOptions _options;

        public event EventHandler<ConnectStateChangedEventArgs>? OnConnectStateChanged;
        public event EventHandler<string>? OnRawSessionInfoUpdate;
        public event EventHandler<T>? OnTelemetryUpdate;
        public event EventHandler<ExceptionEventArgs>? OnError;

        private TelemetryClient(IBTOptions options)
        {
            _options = options;
        }

        /// <summary>
        /// The logger is accepted for the package's signature; this stand-in logs nothing.
        /// </summary>
        public static TelemetryClient<T> Create(ILogger logger, IBTOptions options) => new(options);

        /// <summary>
        /// Replays the whole file, or up to cancellation. A damaged file is reported through OnError.
        /// </summary>
        public Task Monitor(CancellationToken cancellationToken) => Task.Run(() => Replay(cancellationToken));

        private void Replay(CancellationToken cancellationToken)
        {
            bool connected = false;
            try
            {
                using var stream = File.OpenRead(_options.IbtFilePath);
                using var reader = new BinaryReader(stream);
                int ReadInt(long position)
                {
                    stream.Position = position;
                    return reader.ReadInt32();
                }

                int tickRate = ReadInt(8);
                int sessionInfoLen = ReadInt(16);
                int sessionInfoOffset = ReadInt(20);
                int numVars = ReadInt(24);
                int varHeaderOffset = ReadInt(28);
                int bufLen = ReadInt(36);
                int bufOffset = ReadInt(52);
                int recordCount = ReadInt(140);

                var variables = new Dictionary<string, (int Type, int Offset)>();
                for (int i = 0; i < numVars; i++)
                {
                    long entry = varHeaderOffset + i * 144L;
                    int type = ReadInt(entry);
                    int offset = reader.ReadInt32();
                    stream.Position = entry + 16;
                    variables[ReadText(reader.ReadBytes(32))] = (type, offset);
                }

                var fields = typeof(T).GetFields(BindingFlags.Public | BindingFlags.Instance)
                    .Where(f => variables.ContainsKey(f.Name))
                    .Select(f => (Field: f, Var: variables[f.Name]))
                    .ToList();

                var sessionInfo = new byte[sessionInfoLen];
                stream.Position = sessionInfoOffset;
                stream.ReadExactly(sessionInfo);

                OnConnectStateChanged?.Invoke(this, new ConnectStateChangedEventArgs(ConnectState.Connected));
                connected = true;
                OnRawSessionInfoUpdate?.Invoke(this, ReadText(sessionInfo));

                var tick = tickRate > 0 ? TimeSpan.FromSeconds(1.0 / tickRate / _options.PlayBackSpeedMultiplier) : TimeSpan.Zero;
                var record = new byte[bufLen];
                stream.Position = bufOffset;
                for (int r = 0; r < recordCount && !cancellationToken.IsCancellationRequested; r++)
                {
                    stream.ReadExactly(record);
                    object sample = new T();
                    foreach (var (field, variable) in fields)
                    {
                        field.SetValue(sample, ConvertTo(field.FieldType, ReadValue(record, variable.Offset, variable.Type)));
                    }
                    OnTelemetryUpdate?.Invoke(this, (T)sample);
                    if (tick >= TimeSpan.FromMilliseconds(1))
                        Thread.Sleep(tick);
                }
            }
            catch (Exception ex)
            {
                OnError?.Invoke(this, new ExceptionEventArgs(ex));
            }
            finally
            {
                if (connected)
                    OnConnectStateChanged?.Invoke(this, new ConnectStateChangedEventArgs(ConnectState.Disconnected));
            }
        }

        /// <summary>
        /// NUL-padded text: everything before the first NUL byte.
        /// </summary>
        private static string ReadText(byte[] bytes)
        {
            int end = Array.IndexOf(bytes, (byte)0);
            return Encoding.Latin1.GetString(bytes, 0, end < 0 ? bytes.Length : end);
        }

        private static object ReadValue(byte[] record, int offset, int type)
        {
            var span = record.AsSpan(offset);
            return type switch
            {
                0 => span[0],
                1 => span[0] != 0,
                2 or 3 => BinaryPrimitives.ReadInt32LittleEndian(span),
                4 => BinaryPrimitives.ReadSingleLittleEndian(span),
                5 => BinaryPrimitives.ReadDoubleLittleEndian(span),
                _ => throw new InvalidDataException($"Unknown variable type {type}")
            };
        }

        private static object ConvertTo(Type target, object value) =>
            target.IsEnum
                ? Enum.ToObject(target, Convert.ToInt32(value, CultureInfo.InvariantCulture))
                : Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
    }
}
