/*
 * Serves a small plain-text HTTP interface on the loopback address and signals remote use with the
 * blue LED. The constructor starts the listener and two background threads: one answers GET
 * requests one at a time, and the other polls every few seconds. The two threads share the
 * existsRemoteActivity flag and the stopwatch. Each Actions request sets the flag and restarts the
 * watch, and the blink thread clears the flag once the watch passes the timeout. Both loops catch
 * and log every exception, so a bad request or an LED failure doesn't end its thread.
 */
using System;
using System.IO;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using Checkbox20_CommonTypes;
using Checkbox20_ProtocolDatabase;
using Syvetra.Tools;

namespace Checkbox20;

internal class MonitoringRemote
{
    /// <summary>
    /// Polling period of the blink thread. With the 5000 ms timeout, activity stays visible for one
    /// or two blinks after the last Actions request: the first poll sees at most 3000 ms elapsed,
    /// and the next one sees between 3000 and 6000 ms.
    /// </summary>
    private const int RemoteActivityBlinkInterval = 3000; //3 seconds
    private const int RemoteActivityTimeout = 5000; //5 seconds
    private const int MonitoringPort = CbCommon.PortMonitoringRemoteListener;

    private bool existsRemoteActivity;
    /// <summary>
    /// Only requests addressed to this loopback host and port match the listener's prefix.
    /// </summary>
    private readonly string Url = $"http://127.0.0.1:{MonitoringPort}/";
    private readonly HttpListener listener = new HttpListener();
    private readonly Stopwatch remoteActivityWatch = new Stopwatch();

    public MonitoringRemote()
    {
        listener.Prefixes.Add(Url);
        listener.Start();

        Thread remoteThread = new Thread(RemoteThreadMethod) { Name = "MonitoringRemoteThread", IsBackground = true };
        remoteThread.Start();

        Thread blinkThread = new Thread(RemoteActivityBlinkThreadMethod) { Name = "RemoteActivityBlinkThread", IsBackground = true };
        blinkThread.Start();
    }

    private void RemoteActivityBlinkThreadMethod()
    {
        while (true)
        {
            try
            {
                Thread.Sleep(RemoteActivityBlinkInterval);
                // The stopwatch reads 0 until the first Actions request starts it, but the flag is
                // also false until then, so no blink happens before any remote activity.
                if (remoteActivityWatch.ElapsedMilliseconds >= RemoteActivityTimeout)
                {
                    existsRemoteActivity = false;
                }

                // Blinking is suppressed while any alarm is active.
                if (existsRemoteActivity && !OperationContext.Instance.IsAnyAlarmActive)
                {
                    DeviceControl.BlinkBlueLed(50, 1);
                }
            }
            catch (Exception e)
            {
                CbLogger.Error(typeof(MonitoringRemote), e);
            }
        }
    }

    private void RemoteThreadMethod()
    {
        CbLogger.Info(typeof(MonitoringRemote), "Monitoring Remote started and Listening...");
        while (true)
        {
            try
            {
                // GetContext blocks until a request arrives, so requests are handled strictly one
                // after another on this thread.
                var context = listener.GetContext();
                if (context is not null)
                {
                    HttpListenerRequest request = context.Request;
                    HttpListenerResponse response = context.Response;

                    if (request is not null && response is not null && request.HttpMethod == "GET")
                    {
                        response.StatusCode = (int)HttpStatusCode.OK;
                        response.ContentType = "text/plain";
                        response.ContentEncoding = Encoding.UTF8;

                        string textToSend = string.Empty;
                        // Paths are matched with Contains and every test runs, so a later match
                        // overwrites an earlier one. For example, a path containing both Info and
                        // RTC returns the time.
                        if (request.Url.LocalPath.Contains("Info"))
                        {
                            TTKeyValueStr kvs = new TTKeyValueStr();
                            kvs.Add("serial", CbParameters.GetInstance().SerialNumber.Value.ToString());
                            kvs.Add("name", CbParameters.GetInstance().FireDepartmentName.Value);
                            if (File.Exists(CbCommon.LanguageInfoFile))
                            {
                                kvs.Add("lang", File.ReadAllText(CbCommon.LanguageInfoFile));
                            }

                            textToSend = kvs.ToString();
                        }

                        if (request.Url.LocalPath.Contains("RTC"))
                        {
                            textToSend = DateTimeOffset.Now.ToString(CultureInfo.InvariantCulture);
                        }

                        if (request.Url.LocalPath.Contains("Parameter"))
                        {
                            textToSend = CbParameters.GetInstance().GetOperationParameter().ToKeyValueStr();
                        }

                        if (request.Url.LocalPath.Contains("Actions"))
                        {
                            existsRemoteActivity = true;
                            remoteActivityWatch.Restart();
                            NameValueCollection values = HttpUtility.ParseQueryString(request.Url.Query);
                            // A missing or non-numeric index makes int.Parse throw, and the catch
                            // below logs it.
                            int index = int.Parse(values["index"]);
                            textToSend = OperationContext.Instance.GetActions(index);
                        }

                        if (request.Url.LocalPath.Contains("Attributes"))
                        {
                            textToSend = CbProtocolDatabase.Instance.GetActualAttributesKeyValueString();
                        }

                        // With no matching path, the reply is a 200 response with no body written.
                        if (textToSend.Length > 0)
                        {
                            using (StreamWriter writer = new StreamWriter(response.OutputStream))
                            {
                                writer.Write(textToSend);
                                writer.Flush();
                            }
                        }

                        response.Close();
                    }
                }
            }
            catch (Exception e)
            {
                CbLogger.Error(typeof(MonitoringRemote), e);
            }
        }
    }
}
