// Stands in for MQTTnet 4.x's IMqttClient: a small MQTT 3.1.1 client over TCP, with TLS through SslStream when asked.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MQTTnet.Protocol;

namespace MQTTnet.Client
{
    public interface IMqttClient
    {
        event Func<MqttClientConnectedEventArgs, Task> ConnectedAsync;
        event Func<MqttClientDisconnectedEventArgs, Task> DisconnectedAsync;
        event Func<MqttApplicationMessageReceivedEventArgs, Task> ApplicationMessageReceivedAsync;

        bool IsConnected { get; }

        Task ConnectAsync(MqttClientOptions options, CancellationToken cancellationToken = default);

        /// <summary>Connects again with the options of the last ConnectAsync.</summary>
        Task ReconnectAsync();

        /// <summary>Completes when the broker acknowledges the subscription.</summary>
        Task SubscribeAsync(string topic, MqttQualityOfServiceLevel qualityOfServiceLevel = MqttQualityOfServiceLevel.AtMostOnce);

        /// <summary>Completes once the message is sent (QoS 0), acknowledged (QoS 1) or completed (QoS 2).</summary>
        Task PublishAsync(MqttApplicationMessage applicationMessage);
    }

    class MqttClient : IMqttClient
    {
        /// <summary>
        /// Fixed at 15 s, which is MQTTnet's default keep-alive, with no option here to change it.
        /// </summary>
        const int KeepAliveSeconds = 15;
        readonly object writeLock = new object();
        readonly ConcurrentDictionary<ushort, TaskCompletionSource<bool>> pending = new ConcurrentDictionary<ushort, TaskCompletionSource<bool>>();
        /// <summary>Ids of QoS 2 messages received and not yet released by the broker (read loop only).</summary>
        readonly HashSet<ushort> inbound = new HashSet<ushort>();
        MqttClientOptions options;
        TcpClient tcp;
        Stream stream;
        Timer keepAlive;
        bool pingPending;
        int lastId;
        /// <summary>Received messages go to the handlers in order, off the read loop.</summary>
        Task delivery = Task.CompletedTask;

        public event Func<MqttClientConnectedEventArgs, Task> ConnectedAsync;
        public event Func<MqttClientDisconnectedEventArgs, Task> DisconnectedAsync;
        public event Func<MqttApplicationMessageReceivedEventArgs, Task> ApplicationMessageReceivedAsync;

        public bool IsConnected { get; private set; }

        /// <summary>A failed attempt raises DisconnectedAsync before it throws, as MQTTnet does.</summary>
        public async Task ConnectAsync(MqttClientOptions options, CancellationToken cancellationToken = default)
        {
            this.options = options;
            var client = new TcpClient();
            try
            {
                // Cancelling closes the socket, so the call fails with whatever exception the
                // interrupted connect throws, not with the OperationCanceledException that MQTTnet
                // gives.
                using (cancellationToken.Register(client.Close)) await client.ConnectAsync(options.Server, options.Port);
                stream = client.GetStream();
                tcp = client;
                if (options.Tls.UseTls)
                {
                    var ssl = new SslStream(stream);
                    await ssl.AuthenticateAsClientAsync(options.Server, null, options.Tls.SslProtocol, false);
                    stream = ssl;
                }
                var flags = (options.UserName != null ? 0x80 : 0) | (options.Password != null ? 0x40 : 0) | (options.CleanSession ? 2 : 0);
                Send(0x10, Str("MQTT"), new byte[] { 4, (byte)flags, 0, KeepAliveSeconds }, Str(options.ClientId),
                    options.UserName != null ? Str(options.UserName) : null, options.Password != null ? Str(options.Password) : null);
                var (header, body) = await ReadPacket(stream);
                // A refused CONNACK throws an IOException here, where MQTTnet throws
                // MqttConnectingFailedException with the result.
                if (header != 0x20 || body[1] != 0) throw new IOException("MQTT connection refused (CONNACK code " + body[1] + ")");
            }
            catch
            {
                client.Close();
                await Raise(DisconnectedAsync, new MqttClientDisconnectedEventArgs());
                throw;
            }
            pingPending = false;
            IsConnected = true;
            keepAlive = new Timer(_ => Ping(client), null, KeepAliveSeconds * 1000, KeepAliveSeconds * 1000);
            var connected = stream;
            Task.Run(() => ReadLoop(client, connected));
            await Raise(ConnectedAsync, new MqttClientConnectedEventArgs());
        }

        public Task ReconnectAsync() => ConnectAsync(options ?? throw new InvalidOperationException("ConnectAsync was never called."));

        public Task SubscribeAsync(string topic, MqttQualityOfServiceLevel qualityOfServiceLevel = MqttQualityOfServiceLevel.AtMostOnce)
        {
            var id = NextId();
            // The SUBACK's return code is never read, so a refused subscription still completes;
            // MQTTnet's SubscribeAsync returns a result with the granted codes.
            return SendAndWait(0x82, id, Id(id), Str(topic), new[] { (byte)qualityOfServiceLevel });
        }

        public Task PublishAsync(MqttApplicationMessage applicationMessage)
        {
            var qos = (int)applicationMessage.QualityOfServiceLevel;
            var header = (byte)(0x30 | qos << 1 | (applicationMessage.Retain ? 1 : 0));
            if (qos > 0)
            {
                var id = NextId();
                return SendAndWait(header, id, Str(applicationMessage.Topic), Id(id), applicationMessage.Payload);
            }
            // This stub throws InvalidOperationException here, where MQTTnet throws
            // MqttClientNotConnectedException.
            if (!IsConnected) throw new InvalidOperationException("The MQTT client is not connected.");
            Send(header, Str(applicationMessage.Topic), applicationMessage.Payload);
            return Task.CompletedTask;
        }

        async Task SendAndWait(byte header, ushort id, params byte[][] parts)
        {
            var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            pending[id] = done;
            if (!IsConnected) throw new InvalidOperationException("The MQTT client is not connected.");
            Send(header, parts);
            await done.Task;
        }

        async Task ReadLoop(TcpClient client, Stream stream)
        {
            try
            {
                while (true)
                {
                    var (header, body) = await ReadPacket(stream);
                    pingPending = false;
                    var id = (ushort)(body.Length >= 2 ? body[0] << 8 | body[1] : 0);
                    switch (header >> 4)
                    {
                        case 3: Received(header, body); break;
                        case 4: case 7: case 9: if (pending.TryRemove(id, out var done)) done.TrySetResult(true); break; // PUBACK, PUBCOMP, SUBACK
                        case 5: Send(0x62, Id(id)); break; // PUBREC -> PUBREL
                        case 6: inbound.Remove(id); Send(0x70, Id(id)); break; // PUBREL -> PUBCOMP
                    }
                }
            }
            catch (Exception)
            {
            }
            client.Close();
            IsConnected = false;
            keepAlive.Dispose();
            foreach (var id in pending.Keys.ToList())
                if (pending.TryRemove(id, out var done)) done.TrySetException(new IOException("The MQTT connection was lost."));
            await Raise(DisconnectedAsync, new MqttClientDisconnectedEventArgs());
        }

        void Received(byte header, byte[] body)
        {
            int qos = header >> 1 & 3, topicLength = body[0] << 8 | body[1], at = 2 + topicLength;
            var id = (ushort)(qos > 0 ? body[at] << 8 | body[at + 1] : 0);
            var message = new MqttApplicationMessage
            {
                Topic = Encoding.UTF8.GetString(body, 2, topicLength),
                Payload = body.Skip(qos > 0 ? at + 2 : at).ToArray(),
                QualityOfServiceLevel = (MqttQualityOfServiceLevel)qos,
                Retain = (header & 1) != 0,
            };
            var fresh = qos < 2 || inbound.Add(id);
            delivery = delivery.ContinueWith(async _ =>
            {
                if (fresh) await Raise(ApplicationMessageReceivedAsync, new MqttApplicationMessageReceivedEventArgs(options.ClientId, message));
                try
                {
                    if (qos > 0) Send((byte)(qos == 1 ? 0x40 : 0x50), Id(id)); // PUBACK or PUBREC
                }
                catch (Exception)
                {
                }
            }).Unwrap();
        }

        /// <summary>Sends PINGREQ; closes the connection when the previous one got no answer.</summary>
        void Ping(TcpClient client)
        {
            try
            {
                if (pingPending)
                {
                    client.Close();
                    return;
                }
                pingPending = true;
                Send(0xC0);
            }
            catch (Exception)
            {
            }
        }

        void Send(byte header, params byte[][] parts)
        {
            var body = parts.Where(p => p != null).SelectMany(p => p).ToArray();
            var packet = new List<byte> { header };
            var length = body.Length;
            do
            {
                packet.Add((byte)(length % 128 | (length > 127 ? 0x80 : 0)));
                length /= 128;
            } while (length > 0);
            packet.AddRange(body);
            lock (writeLock)
            {
                try
                {
                    stream.Write(packet.ToArray(), 0, packet.Count);
                }
                catch
                {
                    tcp.Close();
                    throw;
                }
            }
        }

        static async Task<(byte, byte[])> ReadPacket(Stream stream)
        {
            var header = (await ReadBytes(stream, 1))[0];
            int length = 0, shift = 0;
            byte b;
            do
            {
                b = (await ReadBytes(stream, 1))[0];
                length |= (b & 0x7f) << shift;
                shift += 7;
            } while ((b & 0x80) != 0);
            return (header, await ReadBytes(stream, length));
        }

        static async Task<byte[]> ReadBytes(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (int got = 0, read; got < count; got += read)
                if ((read = await stream.ReadAsync(buffer, got, count - got)) == 0) throw new EndOfStreamException();
            return buffer;
        }

        static async Task Raise<T>(Func<T, Task> handlers, T args)
        {
            if (handlers == null) return;
            foreach (Func<T, Task> handler in handlers.GetInvocationList())
            {
                try
                {
                    await handler(args);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("MQTT event handler failed: " + ex.Message);
                }
            }
        }

        ushort NextId() => (ushort)(Interlocked.Increment(ref lastId) % 65535 + 1);

        static byte[] Id(ushort id) => new[] { (byte)(id >> 8), (byte)id };

        static byte[] Str(string value)
        {
            var bytes = Encoding.UTF8.GetBytes(value ?? "");
            return Id((ushort)bytes.Length).Concat(bytes).ToArray();
        }
    }
}
