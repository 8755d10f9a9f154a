/*
 * Holds the service endpoint URLs, a client identifier and a fixed version string as static
 * properties backed by the application's isolated storage settings. Each URL getter returns the
 * value stored under its own key, or a built-in default when that key is absent, and each setter
 * overwrites the stored value.
 */
using System.IO.IsolatedStorage;
using System;

namespace PerfectScan
{
    public class EvvarenServerProperties
    {
      internal static string EmailServerCheckUrl
      {
        get
        {
          if (IsolatedStorageSettings.ApplicationSettings.Contains("emailservercheckurl") == true)
            return IsolatedStorageSettings.ApplicationSettings["emailservercheckurl"] as string;
          else
            return "http://scanservice.example/pscan/v2/emailservercheck.php";
        }
        set
        {
          IsolatedStorageSettings.ApplicationSettings["emailservercheckurl"] = value;
        }
      }

      internal static string EmailRequestUrl
      {
        get
        {
          if (IsolatedStorageSettings.ApplicationSettings.Contains("emailsendurl") == true)
            return IsolatedStorageSettings.ApplicationSettings["emailsendurl"] as string;
          else
            return "http://scanservice.example/pscan/v2/emailsend.php";
        }
        set
        {
          IsolatedStorageSettings.ApplicationSettings["emailsendurl"] = value;
        }
      }

      internal static long ClientId
      {
        get
        {
          // The id is created lazily from the current clock ticks on the first read and stored, so
          // every later read returns that same number.
          if (IsolatedStorageSettings.ApplicationSettings.Contains("clientid") == false)
            IsolatedStorageSettings.ApplicationSettings["clientid"] = System.DateTime.Now.Ticks;

          return (long)IsolatedStorageSettings.ApplicationSettings["clientid"];
        }
      }

      internal static string ClientVersion
      {
        get
        {
          // Fixed in code and never read from or written to settings.
          return "1.6";
        }
      }

      internal static string RaportUrl
      {
        get
        {
          if (IsolatedStorageSettings.ApplicationSettings.Contains("raporturl") == true)
            return IsolatedStorageSettings.ApplicationSettings["raporturl"] as string;
          else
            return "http://scanservice.example/pscan/v2/raport.php";
        }
        set
        {
          IsolatedStorageSettings.ApplicationSettings["raporturl"] = value;
        }
      }
    }
}
