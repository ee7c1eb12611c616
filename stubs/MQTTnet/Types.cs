// Stands in for MQTTnet 4.x's messages, options, event arguments and factory as its callers use them.
using System;
using System.Security.Authentication;
using MQTTnet.Client;
using MQTTnet.Protocol;

namespace MQTTnet.Protocol
{
    public enum MqttQualityOfServiceLevel { AtMostOnce = 0, AtLeastOnce = 1, ExactlyOnce = 2 }
}

namespace MQTTnet.Client.Receiving
{
    internal static class Placeholder
    {
    }
}

namespace MQTTnet
{
    public class MqttFactory
    {
        public IMqttClient CreateMqttClient() => new MqttClient();
    }

    public class MqttApplicationMessage
    {
        public string Topic { get; set; }
        public byte[] Payload { get; set; }
        public MqttQualityOfServiceLevel QualityOfServiceLevel { get; set; }
        public bool Retain { get; set; }
    }
}

namespace MQTTnet.Client
{
    public class MqttClientConnectedEventArgs : EventArgs
    {
    }

    public class MqttClientDisconnectedEventArgs : EventArgs
    {
    }

    /// <summary>
    /// Lacks MQTTnet's AutoAcknowledge and its acknowledgement members; this client always
    /// acknowledges after the handlers.
    /// </summary>
    public class MqttApplicationMessageReceivedEventArgs : EventArgs
    {
        internal MqttApplicationMessageReceivedEventArgs(string clientId, MqttApplicationMessage applicationMessage)
        {
            ClientId = clientId;
            ApplicationMessage = applicationMessage;
        }

        /// <summary>The id of the client that received the message.</summary>
        public string ClientId { get; }
        public MqttApplicationMessage ApplicationMessage { get; }
    }

    /// <summary>
    /// Settings are internal fields, so callers cannot read them back as they can MQTTnet's public
    /// option properties.
    /// </summary>
    public class MqttClientOptions
    {
        internal string Server, UserName, Password, ClientId;
        internal int Port;
        internal bool CleanSession;
        internal MqttClientOptionsBuilderTlsParameters Tls = new MqttClientOptionsBuilderTlsParameters();
    }

    public class MqttClientOptionsBuilderTlsParameters
    {
        public bool UseTls { get; set; }
        public SslProtocols SslProtocol { get; set; } = SslProtocols.Tls12;
    }

    public class MqttClientOptionsBuilder
    {
        readonly MqttClientOptions options = new MqttClientOptions();

        public MqttClientOptionsBuilder WithTcpServer(string server, int port)
        {
            options.Server = server;
            options.Port = port;
            return this;
        }

        public MqttClientOptionsBuilder WithCredentials(string username, string password)
        {
            options.UserName = username;
            options.Password = password;
            return this;
        }

        public MqttClientOptionsBuilder WithClientId(string value)
        {
            options.ClientId = value;
            return this;
        }

        public MqttClientOptionsBuilder WithCleanSession(bool value = true)
        {
            options.CleanSession = value;
            return this;
        }

        public MqttClientOptionsBuilder WithTls(MqttClientOptionsBuilderTlsParameters parameters)
        {
            options.Tls = parameters;
            return this;
        }

        public MqttClientOptions Build() => options;
    }
}
