/*
 * Wraps an MQTTnet client for one device connection. The constructor reads host and port from the
 * current user and hooks the connect, disconnect and message handlers, then MqttClientStart builds
 * the client id and credentials and connects. Incoming messages with a payload are decoded as
 * UTF-8 and raised through UpdateAfterReceive. Every connect raises MqttReconnectEvent so a
 * listener can subscribe again, and a disconnect schedules a reconnect five seconds later.
 * Subscribe and Publish do nothing while the client is not connected, so they only take effect
 * after MqttClientStart has succeeded.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using MQTTnet;
using MQTTnet.Client;
using MQTTnet.Protocol;
using Model;
using Helper;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace SoldaTro
{
    public class MqttClientService
    {
        public delegate void ReceiveMsg(MQMessageEventArgs args);

        public delegate void MqttReconnect(EventArgs args);

        protected MqttParameters _mqttParms;

        public IMqttClient _mqttClient;

        public event ReceiveMsg UpdateAfterReceive;
        public event MqttReconnect MqttReconnectEvent;


        public string serviceId;

        public string estateId = string.Empty;

        public MqttClientService()
        {
            // Server and port are read once here, so a later change to the current user's host or
            // port needs a new instance.
            _mqttParms = new MqttParameters();
            _mqttParms.Server = StaffInfo.CurrentUser.MQTTHost;
            _mqttParms.Port = StaffInfo.CurrentUser.MQTTPort;
            _mqttClient = new MqttFactory().CreateMqttClient();
            _mqttClient.ConnectedAsync += _mqttClient_ConnectedAsync;
            _mqttClient.DisconnectedAsync += _mqttClient_DisconnectedAsync;
            _mqttClient.ApplicationMessageReceivedAsync += _mqttClient_ApplicationMessageReceivedAsync;
        }


        public async Task MqttClientStart()
        {
            string estateKey = "ESTATE_KEY_PLACEHOLDER";
            // The decoded estate id is kept in a public field because MqttService builds its
            // status topic from it.
            estateId = CryptoUtils.DESDecode(StaffInfo.CurrentUser.AppEstateId, estateKey);
            string mac = PublishFunction.GetMacAddr_Local();
            // With estate id "E1" and MAC "AA", serviceId is "E1-AA" and the client id sent to the
            // broker is "device_E1-AA".
            serviceId = estateId + "-" + mac;
            Log.Instance.SaveLog("MQTT订阅参数:Mac地址:" + mac + ",ClientId:device_" + estateId + "-" + mac);
            var optionsBuilder = new MqttClientOptionsBuilder()
                        .WithTcpServer(_mqttParms.Server, _mqttParms.Port)
                        .WithCredentials(mac, "MQTT_PASSWORD_PLACEHOLDER")
                        .WithClientId("device_"+serviceId)
                        .WithCleanSession(true);
                //新板端口连接
                if (Settings.EnvironmentalType == 1)
                {
                    // EnvironmentalType 1 connects over plain TCP, and any other value forces TLS
                    // 1.2 on the same host and port.
                    optionsBuilder.WithTls(new MqttClientOptionsBuilderTlsParameters
                    {
                        UseTls = false
                    });
                }
                else
                {
                    optionsBuilder.WithTls(new MqttClientOptionsBuilderTlsParameters
                    {
                        UseTls = true,
                        SslProtocol = SslProtocols.Tls12
                    });
                }
               
           
            var clientOptions = optionsBuilder.Build();

            try
            {
                // A failed connect is only logged, so the caller's await completes normally and
                // later Subscribe and Publish calls skip silently.
                await _mqttClient.ConnectAsync(clientOptions);

            }
            catch (Exception ex)
            {
                Helper.Log.Instance.SaveLog(ex);
            }


        }

        async Task _mqttClient_DisconnectedAsync(MqttClientDisconnectedEventArgs arg)
        {
            Helper.Log.Instance.SaveLog("MQTT客户端已断开与服务端的连接……");
            //重连服务器
            new Task(() =>
            {
                // Runs on a separate task so the disconnect handler returns at once, and
                // ReconnectAsync reuses the options from the earlier ConnectAsync call.
                Thread.Sleep(5000);
                _mqttClient.ReconnectAsync();
            }).Start();

        }

        async Task _mqttClient_ConnectedAsync(MqttClientConnectedEventArgs arg)
        {
            Helper.Log.Instance.SaveLog("MQTT客户端已连接服务端……");
            // Fires on the first connect as well as on reconnects, so listeners also use it for
            // the initial subscription.
            if (MqttReconnectEvent != null)
                MqttReconnectEvent(arg);
        }
        async Task _mqttClient_ApplicationMessageReceivedAsync(MqttApplicationMessageReceivedEventArgs arg)
        {
            // Messages with a missing or empty payload are dropped without raising
            // UpdateAfterReceive.
            if (arg.ApplicationMessage != null && arg.ApplicationMessage.Payload != null && arg.ApplicationMessage.Payload.Length > 0)
            {
                Console.WriteLine(string.Format("ApplicationMessageReceivedAsync：客户端ID=【{0}】接收到消息。 Topic主题=【{1}】 消息=【{2}】 qos等级=【{3}】"
                    , arg.ClientId, arg.ApplicationMessage.Topic, Encoding.UTF8.GetString(arg.ApplicationMessage.Payload), arg.ApplicationMessage.QualityOfServiceLevel));
                if (UpdateAfterReceive != null)
                {
                    

                    UpdateAfterReceive(new MQMessageEventArgs(arg.ApplicationMessage.Topic, Encoding.UTF8.GetString(arg.ApplicationMessage.Payload)));
                }
            }
        }

        /// <summary>
        /// 订阅
        /// </summary>
        /// <param name="topicName"></param>
        /// <param name="level"></param>
        public async Task Subscribe(string topicName, MqttQualityOfServiceLevel level = MqttQualityOfServiceLevel.ExactlyOnce)
        {
            // While disconnected the request is dropped rather than queued, so topics must be
            // subscribed again after the next connect.
            if (_mqttClient.IsConnected)
                await _mqttClient.SubscribeAsync(topicName, level);
        }


        /// <summary>
        /// 发布
        /// </summary>
        /// <param name="topicName"></param>
        /// <param name="data"></param>
        /// <param name="level"></param>

        public void Publish(string topicName, string data, MqttQualityOfServiceLevel level = MqttQualityOfServiceLevel.ExactlyOnce)
        {
            // Retain is false, so the broker does not keep this message for clients that subscribe
            // later.
            var message = new MqttApplicationMessage()
            {
                Topic = topicName,
                Payload = Encoding.UTF8.GetBytes(data),
                QualityOfServiceLevel = level,
                Retain = false
            };

            if (_mqttClient.IsConnected)
            {

                // Blocks the calling thread until the publish completes, and at the default
                // ExactlyOnce level that includes the full QoS 2 exchange.
                _mqttClient.PublishAsync(message).Wait();
            }
        }

    }

    /// <summary>
    /// Carries the topic and the UTF-8 text of one received message, and it cannot be changed after
    /// construction.
    /// </summary>
    public class MQMessageEventArgs : EventArgs
    {
        private string topic;
        private string jsonData;
        public MQMessageEventArgs(string topic, string jsonData)
        {
            this.topic = topic;
            this.jsonData = jsonData;
        }
        public string Topic { get { return topic; } }
        public string JsonData { get { return jsonData; } }
    }

    /// <summary>
    /// Holds the broker endpoint that the constructor fills from the current user.
    /// </summary>
    public class MqttParameters
    {
        public string Server { get; set; }
        public int Port { get; set; }
    }
}
