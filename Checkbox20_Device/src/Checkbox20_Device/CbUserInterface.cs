/*
 * Pushes display commands to the user-interface process over a NetMQ request socket on localhost
 * port 5556. Each public method builds one STX/ETX-framed text message and hands it to SendToUi,
 * which sends it and waits for a reply.
 */
using NetMQ;
using NetMQ.Sockets;
using Checkbox20_CommonTypes;

namespace Checkbox20_Device;

class CbUserInterface
{
    private const int Timeout = 1000;
    private static string _uiAddress = "tcp://127.0.0.1:5556";

    private static void SendToUi(string data)
    {
        const int maxTries = 3;
        // Makes up to three attempts, each on a fresh socket, because a request socket whose send
        // or receive timed out cannot simply send again. At 1000 ms per send and per receive, an
        // unresponsive UI blocks the caller for about 6 s, and the failure is only logged.
        for (var i = 0; i < maxTries; ++i)
        {
            try
            {
                using var requestSocket = new RequestSocket(_uiAddress);
                var msg = System.Text.Encoding.UTF8.GetBytes(data);
                if (!requestSocket.TrySendFrame(TimeSpan.FromMilliseconds(Timeout), msg, msg.Length))
                {
                    throw new TimeoutException("Could not send data to the user interface!");            
                }

                var result = string.Empty;
                // The reply content is ignored: any frame received within the timeout counts as
                // the acknowledgement.
                if (!requestSocket.TryReceiveFrameString(TimeSpan.FromMilliseconds(Timeout), out result))
                {
                    throw new TimeoutException("Could not receive the acknowledge from user interface!");                
                }

                break;
            }
            catch (Exception ex)
            {
                CbLogger.Error(typeof(CbUserInterface), ex);
            }
        }
    }

    public static void ShowTransponderUpdateView()
    {
        const string data = "\x02;02;view_id=19,;\x03";
        SendToUi(data);
    }
    public static void ShowLowBatteryView()
    {
        const string data = "\x02;02;view_id=1C,;\x03";
        SendToUi(data);
    }
    
    public static void ShowBatteryStatus(int batteryLevel, bool isCharging, bool isPowerSupplied)
    {
	    // Flags are sent as 1 or 0, so level 80 while charging gives BATT_LEVEL=80,BATT_CHARGE=1.
	    var data = $"\x02;03;TYPE=0,BATT_LEVEL={batteryLevel},BATT_CHARGE={(isCharging ? 1 : 0)},WIFI_AP_ENABLE=0,WIFI_METRIC=Disabled,SHOW_BT_SYMBOL=0,SHOW_CONNECT_SYMBOL=0,PWR_SUPPLIED={(isPowerSupplied ? 1 : 0)},;\x03";
	    SendToUi(data);
    }
	
    public static void ShowBlankScreen()
    {
	    const string data = "\x02;03;TYPE=99,;\x03";
	    SendToUi(data);
    }
}
