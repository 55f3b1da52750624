/*
 * Opens a long-lived signed POST to a status stream and copies each non-empty line of the response
 * into an MSMQ private queue, firing the trigger for each line it forwards. Stream2Queue repeats
 * connect, read and clean up while the trigger instance stays active, and it lengthens a shared
 * delay after failures. GetAuthHeader builds a fresh OAuth header for every connection attempt
 * from the stored credentials. TwitterStatusModel and TwitterUserModel give the JSON fields read
 * from each line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Web;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Dorvetra.IntegrationAgent.Configuration.Triggers;
using Dorvetra.IntegrationAgent.Extensibility;
using Dorvetra.Helpers;
using System.Runtime.Serialization;

namespace Dorvetra.IntegrationAgent.Helpers.Twitter
{
    // class for reading data from the Twitter stream
    public class TwitterStream : OAuthBase
    {
        private string _accessToken;
        private string _accessTokenSecret;
        private string _customerKey;
        private string _customerSecret;
        private string _queueName;
        private string _trackKeywords;
        /// <summary>
        /// Default endpoint, replaced only when the constructor gets a non-null streamUrl.
        /// </summary>
        private string _streamUrl = "https://stream.twitter.com/1.1/statuses/filter.json";
        /// <summary>
        /// Machine part of the queue path; the constructor's default "." is the local machine in
        /// MSMQ path syntax.
        /// </summary>
        private string _queueHost;

        public TwitterStream(string accessToken, string accessTokenSecret, string customerKey, string customerSecret, string trackKeywords, string queueName, string queueHost = ".", string streamUrl = null)
        {
            _queueHost = queueHost;
            _streamUrl = streamUrl ?? _streamUrl;
            _accessToken = accessToken;
            _accessTokenSecret = accessTokenSecret;
            _customerKey = customerKey;
            _customerSecret = customerSecret;
            _queueName = queueName;
            _trackKeywords = trackKeywords;
        }

        /// <summary>
        /// Blocks the calling thread, returning once IsActive is false at a loop check, or after
        /// one sleep if setup outside the retry loop throws.
        /// </summary>
        public void Stream2Queue(ITriggerInstance triggerInstance)
        {
            HttpWebRequest webRequest = null;
            HttpWebResponse webResponse = null;
            StreamReader stream = null;
            System.Messaging.MessageQueue queue = null;
            // Because formData starts with "&track=", the leading '&' is stripped and '#' escaped;
            // keywords "#net,cloud" give "track=%23net,cloud". Other characters are sent as given.
            string formData = "&track=" + _trackKeywords;

            if (!String.IsNullOrEmpty(formData))
            {
                if (formData.IndexOf('&') == 0)
                {
                    formData = formData.Remove(0, 1);
                }

                formData = formData.Replace("#", "%23");
            }

            // for backoff measures when doing retries.
            int msecs = 250;
            string message = "";

            try
            {
                // Without a queue name no queue is opened, and lines are read but neither sent nor
                // fired.
                if (!String.IsNullOrEmpty(_queueName))
                {
                    // Private queue on queue-host. It is created on first use when missing, and that needs
                    // the account to have rights to create queues.
                    string queuePath = String.Format(@"{0}\private$\{1}", _queueHost, _queueName);
                    if (System.Messaging.MessageQueue.Exists(queuePath))
                    {
                        queue = new System.Messaging.MessageQueue(queuePath);
                    }
                    else
                    {
                        queue = System.Messaging.MessageQueue.Create(queuePath);
                    }
                }

                // Each pass opens a new connection, so a dropped stream is retried after the
                // current delay.
                while (triggerInstance.IsActive)
                {
                    try
                    {
                        webRequest = (HttpWebRequest)WebRequest.Create(_streamUrl);
                        // An infinite timeout lets the request and response calls wait without a
                        // limit.
                        webRequest.Timeout = Timeout.Infinite;
                        // The form data is appended as a query so that the URL passed to
                        // GetAuthHeader carries the track parameter.
                        webRequest.Headers.Add("Authorization", GetAuthHeader(_streamUrl + "?" + formData));

                        // configure request
                        System.Text.Encoding encoding = System.Text.Encoding.GetEncoding("utf-8");
                        // formData always holds at least "track=" here, so the request is always a
                        // POST with a form body.
                        if (formData.Length > 0)
                        {
                            webRequest.Method = "POST";
                            webRequest.ContentType = "application/x-www-form-urlencoded";
                            byte[] requestBody = encoding.GetBytes(formData);
                            webRequest.ContentLength = requestBody.Length;
                            Stream requestStream = webRequest.GetRequestStream();
                            requestStream.Write(requestBody, 0, requestBody.Length);
                            requestStream.Close();
                        }

                        // get response
                        webResponse = (HttpWebResponse)webRequest.GetResponse();
                        stream = new StreamReader(webResponse.GetResponseStream(), encoding);

                        // Reading stops when the trigger goes inactive or when a read or parse
                        // throws, which falls into the catch blocks.
                        while (triggerInstance.IsActive)
                        {
                            // this will block, so programs can sit waiting for data from the stream
                            message = stream.ReadLine();

                            // Blank lines are skipped and do not reach the parser.
                            if (message.Length > 0)
                            {
                                TwitterStatusModel status = JsonConvert.DeserializeObject<TwitterStatusModel>(message);
                                // The lower-cased screen name is compared to IgnoreScreenName as
                                // stored, so statuses from that account are not queued or fired.
                                if (status.user.screen_name.ToLower() != (triggerInstance as TwitterTrigger).IgnoreScreenName)
                                {
                                    if (!(String.IsNullOrEmpty(_queueName)))
                                    {
                                        // The raw JSON line is the message body, not the parsed
                                        // model.
                                        queue.Send(new System.Messaging.Message(message));
                                        Dictionary<string, string> tweet = new Dictionary<string, string>();

                                        triggerInstance.Fire(tweet);
                                    }
                                }
                            }

                            // reset wait time to start
                            msecs = 250;
                        }

                        // References are nulled after closing so the finally block does not close
                        // them again.
                        webRequest.Abort();
                        stream.Close();
                        stream = null;
                        webResponse.Close();
                        webResponse = null;
                    }
                    // handle any exceptions
                    catch (WebException wex)
                    {
                        Console.WriteLine(wex.Message);

                        // HTTP error statuses back off hard: the delay jumps to 10 s and then
                        // doubles while below 240 s, giving 10, 20, 40, 80, 160 and 320 s, where
                        // it stays.
                        if (wex.Status == WebExceptionStatus.ProtocolError)
                        {
                            if (msecs < 10 * 1000)
                            {
                                msecs = 10 * 1000;
                            }
                            else if (msecs < 240 * 1000)
                            {
                                msecs *= 2;
                            }
                        }
                        else
                        {
                            // Other network errors add 250 ms per failure while below 16 s, so
                            // from 250 ms the delay climbs to 16000 ms and stops.
                            if (msecs < 16000)
                            {
                                msecs += 250;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Non-web failures are logged only; the delay keeps its current value.
                        Console.WriteLine(ex.Message);
                    }
                    finally
                    {
                        // clean up
                        if (webRequest != null)
                        {
                            webRequest.Abort();
                        }

                        if (stream != null)
                        {
                            stream.Close();
                            stream = null;
                        }

                        if (webResponse != null)
                        {
                            webResponse.Close();
                            webResponse = null;
                        }

                        // wait
                        Console.WriteLine("Waiting: " + msecs.ToString());
                        // The sleep runs after every pass, including the one that ends because the
                        // trigger went inactive.
                        System.Threading.Thread.Sleep(msecs);
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures here, such as opening or creating the queue, end the method after a
                // single sleep with no retry.
                Console.WriteLine(ex.Message);
                Console.WriteLine("Waiting: " + msecs.ToString());
                System.Threading.Thread.Sleep(msecs);
            }
         }

        // return the http auth header
        private string GetAuthHeader(string url)
        {
            string normalizedParams, normalizedUrl;
            string timestamp = OAuthBase.GenerateTimeStamp();
            string nonce = OAuthBase.GenerateNonce();
            Uri streamUrl = new Uri(url);
            string signature = GenerateSignature(
                streamUrl,
                _customerKey,
                _customerSecret,
                _accessToken,
                _accessTokenSecret,
                "POST",
                timestamp,
                nonce,
                out normalizedUrl,
                out normalizedParams);
            return String.Format(
                "OAuth oauth_nonce=\"{0}\", oauth_signature_method=\"{1}\", oauth_timestamp=\"{2}\", oauth_consumer_key=\"{3}\", oauth_token=\"{4}\", oauth_signature=\"{5}\", oauth_version=\"{6}\"",
                Uri.EscapeDataString(nonce),
                Uri.EscapeDataString(OAuthBase.Hmacsha1SignatureType),
                Uri.EscapeDataString(timestamp),
                Uri.EscapeDataString(_customerKey),
                Uri.EscapeDataString(_accessToken),
                Uri.EscapeDataString(signature),
                Uri.EscapeDataString(OAuthBase.OAuthVersion));
        }
    }

    /// <summary>
    /// Json.NET honours DataContract, so only the DataMember fields are filled, matched by their
    /// exact names.
    /// </summary>
    [DataContract]
    public class TwitterStatusModel
    {
        [DataMember]
        public string id;

        [DataMember]
        public string text;

        [DataMember]
        public TwitterUserModel user;
    }

    [DataContract]
    public class TwitterUserModel
    {
        [DataMember]
        public string screen_name;

        [DataMember]
        public string name;
    }

    /// <summary>
    /// Holds a geometry type and its coordinates as strings.
    /// </summary>
    [DataContract]
	public class TwitterGeoModel
	{
        [DataMember]
        public string type;


        [DataMember]
        public string[] coordinates;
    }
}
