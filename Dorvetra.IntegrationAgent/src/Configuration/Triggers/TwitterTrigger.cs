/*
 * Runs a TwitterStream on a background thread, with the configured credentials, keywords, queue
 * and optional host and stream URL, and hands it this trigger. Start launches that thread only
 * when none is running. Pause and Continue only change the active flag, so the stream keeps
 * running while paused, and Fire returns false during that time. Stop clears the flag, waits up to
 * 200 ms for the thread to end and then aborts it, so Stop must follow a Start.
 */
using System;
using System.Collections.Generic;
using Dorvetra.IntegrationAgent.Extensibility;
using Dorvetra.IntegrationAgent.Helpers.Twitter;
using System.Threading;


namespace Dorvetra.IntegrationAgent.Configuration.Triggers
{
    /// <summary>
    /// Streams matching tweets on a background thread to a named queue; every setting key but
    /// queue-host and stream-url is required and a missing one throws.
    /// </summary>
    public class TwitterTrigger : ITriggerInstance
    {
        private string _configId;
        private string _triggerId;
        private IConfigSettings _config;

        string _accessToken;
        string _accessTokenSecret;
        string _customerKey;
        string _customerSecret;
        string _trackKeywords;
        string _queueName;
        string _queueHost;
        string _streamUrl;
        Thread _twitterStreamThread;
        string _ignoreScreenName;
       
        bool _isActive;

        /// <summary>
        /// Exposes the ignore-screen-name setting for code that is given this trigger. The value is
        /// stored in lower case.
        /// </summary>
        public string IgnoreScreenName
        {
            get { return _ignoreScreenName; }
        }



        public void Initialize(string configId, string triggerId, IDictionary<string, string> settings,
                               IConfigSettings config)
        {
            this._configId = configId;
            this._triggerId = triggerId;
            this._config = config;

            this._accessToken = settings["access-token"];
            this._accessTokenSecret = settings["access-token-secret"];
            this._customerKey = settings["customer-key"];
            this._customerSecret = settings["customer-secret"];
            this._trackKeywords = settings["track-keywords"];
            this._queueName = settings["queue-name"];
            // Optional: the machine that holds the queue ("." by default) and the filter stream's URL.
            this._queueHost = settings.ContainsKey("queue-host") ? settings["queue-host"] : ".";
            this._streamUrl = settings.ContainsKey("stream-url") ? settings["stream-url"] : null;
            // This key is required as well, and a missing one throws KeyNotFoundException.
            // Lowercasing it here means readers get one fixed case.
            this._ignoreScreenName = settings["ignore-screen-name"].ToLower();
            this._isActive = false;
        }


        public bool IsActive { get { return this._isActive; } }


        public event EventHandler<TriggerEventArgs> Fired;


        public bool Start()
        {            
            this._isActive = true;

            // Resuming after Pause does not start a second stream, because only a missing or
            // finished thread is replaced.
            if (this._twitterStreamThread == null || !this._twitterStreamThread.IsAlive)
            {
                this._twitterStreamThread = new Thread(() => StreamToQueue(this._accessToken, this._accessTokenSecret, this._customerKey, this._customerSecret, this._trackKeywords, this._queueName));
                // As a background thread it does not keep the process alive once foreground
                // threads end.
                this._twitterStreamThread.IsBackground = true;
                this._twitterStreamThread.Start();
            }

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
            this._isActive = false;
            // Join waits at most 200 ms. If the thread is still running after that, it is aborted.
            if(!_twitterStreamThread.Join(200)) _twitterStreamThread.Abort();
            this._twitterStreamThread = null;
        }



        void StreamToQueue(string accessToken, string accessTokenSecret, string customerKey, string customerSecret, string trackKeywords, string queueName)
        {
            // Queue host and stream URL come from the fields, and the URL is passed on as null
            // when it was not configured.
            TwitterStream twitterStream = new TwitterStream(accessToken, accessTokenSecret, customerKey, customerSecret, trackKeywords, queueName, _queueHost, _streamUrl);
            twitterStream.Stream2Queue(this);
        }
    }
}
