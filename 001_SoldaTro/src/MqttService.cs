/*
 * Sits above MqttClientService and keeps the subscriptions and online status of one device. Start
 * creates the client service on first use, wires its events, connects and starts a 60-second timer
 * that publishes a status record. Subscribe stores its topic list, and each connect event
 * subscribes to that list again, so topics given before Start or lost on a disconnect are
 * restored. Received messages are passed straight on through this class's own UpdateAfterReceive,
 * and publishing is skipped until Start has created the service.
 */
using Model;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Helper;

namespace SoldaTro
{
    public class MqttService
    {
        public delegate void ReceiveMsg(MQMessageEventArgs args);

        public event ReceiveMsg UpdateAfterReceive;
        public MqttClientService service = null;

        public string currentSalesId = "";
        public string  currentCloseId= "";
        public string currentQueryId ="";
        public string currentPrintId ="";
        public string currentPrintResultId ="";
        public string  currentCancelId="";
        public string currentRefundId = "";
        public string HInvoiceIdList = "";

        public long UserId = 0;

        public string UserToken = "";

        /// <summary>
        /// 定时任务60秒刷新在线状态
        /// </summary>
        System.Timers.Timer mqttTimer;

        private string[] topics;
        public MqttService()
        {
            // The 60000 ms period matches the OnlineInterval of 60 sent in each status record.
            mqttTimer = new System.Timers.Timer(60000);
            mqttTimer.AutoReset = true;
            mqttTimer.Elapsed += MqttTimer_Elapsed;
        }

        /// <summary>
        /// Stops and releases the timer when the object is finalized.
        /// </summary>
        ~MqttService()
        {
            mqttTimer.Stop();
            mqttTimer.Elapsed -= MqttTimer_Elapsed;
            mqttTimer.Dispose();
        }

        public async Task Start()
        {
            // Repeated Start calls reuse one client and do not attach the handlers twice, but they
            // connect again and restart the timer.
            if (service == null)
            {
                service = new MqttClientService();
                service.MqttReconnectEvent += Service_MqttReconnectEvent;
                service.UpdateAfterReceive += Service_UpdateAfterReceive;
            }
            await service.MqttClientStart();
            mqttTimer.Start();
        }

        public async Task Subscribe(string[] topics1)
        {
            // The list is stored even when the service is null, and the connect event subscribes
            // to it later.
            topics = topics1;
            if (service != null)
            {
                foreach (var topic in topics)
                {
                    await service.Subscribe(topic);
                }
            }
        }

        public void Publish(string topicName, string data)
        {
                if (service != null)
                    service.Publish(topicName, data);
        }
        public void PublishKPay(string data)
        {
            if (service != null)
                service.Publish("business/device/" + StaffInfo.CurrentUser.MQTTKPayId + "/ThirdPostData", data);
        }

        #region 事件处理
        private void Service_MqttReconnectEvent(EventArgs args)
        {
            // Runs on every connect, including the first, and each Subscribe call starts without
            // waiting for the previous one to finish.
            if (topics != null && topics.Length != 0)
            {
                foreach (var topic in topics)
                {
                    service.Subscribe(topic);
                }
            }
        }
        private void Service_UpdateAfterReceive(MQMessageEventArgs args)
        {
            if (UpdateAfterReceive != null)
            {
                UpdateAfterReceive(args);
            }
        }
        /// <summary>
        /// The timer starts only in Start after the service exists, and any exception, such as a
        /// failed publish, is logged so the timer keeps running.
        /// </summary>
        private void MqttTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                // The topic segment is the decoded estate id joined to the MAC, which is the same
                // text as serviceId, and the payload is a JSON array holding one object.
                service.Publish("business/device/"
                    + service.estateId + "-" + PublishFunction.GetMacAddr_Local() + "/UpdateStatus",
                    Newtonsoft.Json.JsonConvert.SerializeObject(new List<dynamic> 
                { new
                {
                    // Sends the stored AppEstateId as it is, not the decoded estateId used in the
                    // topic.
                    EstateId = StaffInfo.CurrentUser.AppEstateId,//AppEstateId 
                    RemoteTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), //远端时间
                    DeviceManagementId = StaffInfo.CurrentUser.DeviceManagementId.ToString(),
                    MacAddress = PublishFunction.GetMacAddr_Local(), //mac 地址
                    DeviceTypeId = "AdminPOS",
                    OnlineInterval = 60
                 //在线间隔
                } }));
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog(ex);
            }
        }
        #endregion
    }
}
