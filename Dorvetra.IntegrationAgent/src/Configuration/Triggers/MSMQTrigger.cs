using System;
using System.Collections.Generic;
using System.IO;
using System.Messaging;
using System.Runtime.Serialization.Json;
using System.Security.Policy;
using System.Text;
using Dorvetra.IntegrationAgent.Extensibility;
using Dorvetra.IntegrationAgent.Helpers;
using Dorvetra.IntegrationAgent.Helpers.Twitter;


namespace Dorvetra.IntegrationAgent.Configuration.Triggers
{
    /// <summary>
    /// Reads strings from a private queue (on this machine unless queue-host names another),
    /// creating the queue if missing, and fires with fields from a JSON status in each message.
    /// </summary>
    public class MSMQTrigger : ITriggerInstance
    {
        private string _configId;
        private string _triggerId;
        private IConfigSettings _config;

        string _queueName;
        MessageQueue _mq;

        bool _isActive;



        public void Initialize(string configId, string triggerId, IDictionary<string, string> settings,
                               IConfigSettings config)
        {
            this._configId = configId;
            this._triggerId = triggerId;
            this._config = config;

            this._queueName = settings["queue-name"];

            // "queue-host" names the machine that holds the queue; "." (this machine) by default.
            string queuePath = string.Format(@"{0}\private$\{1}", settings.ContainsKey("queue-host") ? settings["queue-host"] : ".", _queueName);
            if (MessageQueue.Exists(queuePath))
            {
                this._mq = new MessageQueue(queuePath);
            }
            else
            {
                this._mq = MessageQueue.Create(queuePath);
            }
            this._mq.Formatter = new XmlMessageFormatter(new Type[] { typeof(string) });
            this._isActive = false;
        }


        public event EventHandler<TriggerEventArgs> Fired;
        

        public bool IsActive { get { return this._isActive; } }


        public bool Start()
        {
            // Active before the first receive, so a message already waiting in the queue fires.
            this._isActive = true;

            // Only one receive is pending at a time; the handler starts the next one.
            this._mq.BeginReceive(MessageQueue.InfiniteTimeout, null, QueueMessageReceived);
            return this._isActive;
        }
        
        
        public void Pause()
        {
            this._isActive = false;
        }
        
        
        public void Continue()
        {
            this._isActive = true;
        }


        /// <summary>
        /// A failed EndReceive returns without BeginReceive, so no further messages are received; a
        /// message that fails to parse or fire is logged and the next one is received.
        /// </summary>
        private void QueueMessageReceived(IAsyncResult asyncResult)
        {
            System.Messaging.Message message = new System.Messaging.Message();
            try
            {
                message = this._mq.EndReceive(asyncResult);
            }
            catch (Exception)
            {
                return;
            }

            TwitterStatusModel result = new TwitterStatusModel();

            DataContractJsonSerializer serializer = new DataContractJsonSerializer(result.GetType());

            try
            {
                // The body is a string through the XmlMessageFormatter set up in Initialize and is
                // parsed as UTF-8 JSON.
                MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(message.Body.ToString()));
                result = serializer.ReadObject(ms) as TwitterStatusModel;
                
                var data = new Dictionary<string, string>();
                data.Add("tweetid", result.id);
                data.Add("screenname", result.user.screen_name);
                data.Add("username", result.user.name);
                data.Add("text", result.text);

                Fire(data);
            }
            catch (Exception ex)
            {
                _config.Log(ex.Message);
            }
            
            this._mq.BeginReceive(MessageQueue.InfiniteTimeout, null, QueueMessageReceived);
        }
        
        
        public bool Fire(IDictionary<string, string> data)
        {
            if (IsActive && Fired != null)
            {
                TriggerEventArgs e = new TriggerEventArgs()
                {
                    ConfigId = this._configId,
                    TriggerId = this._triggerId,
                    Data = data
                };
                Fired(this, e);

                return true;
            }
            else return false;
        }
        
        
        public void Stop()
        {
            this._mq.Close();

            this._isActive = false;
        }



        
    }
}
