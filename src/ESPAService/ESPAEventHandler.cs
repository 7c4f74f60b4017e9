/*
 * Turns incoming ESPA records into alert objects and hands each one to a list of alert handlers,
 * each handler on its own thread. The constructor builds the MQTT, Apple, Firebase, print and
 * server handlers and wires two MQTT callbacks, one back into config loading and one into the
 * Apple handler's token handling, before the first config load. Configuration is fetched over HTTP
 * with Basic authentication and cached to a file encrypted with Rijndael in CBC mode. If the fetch
 * fails, the cached file is read back instead. Each load refills the line description, detector
 * type and ignored-line maps and resets the id counter. HandleEvent classifies the second data
 * field by a configurable prefix, splits out the line and detector, looks up the location and
 * type, and drops alerts for ignored lines.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using ESPAService.Handler;
using System.Configuration;
using System.Threading;
using BMAInfoService.Handler;

namespace ESPAService
{
  public class EspaEventHandler: IDisposable
  {
    /// <summary>
    /// Encrypt and Decrypt share this secret, salt and IV, so the cached config file can only be
    /// read back with the same three values. The IV string must give 16 ASCII bytes, the Rijndael
    /// block size used here.
    /// </summary>
    private static readonly string PasswordHash = "PASSWORD_PLACEHOLDER";
    private static readonly string SaltKey = "SALT_PLACEHOLDER";
    private static readonly string VIKey = "IV_PLACEHOLDER16";

    /// <summary>
    /// HandleEvent pre-increments this, so the first event after a load gets the configured LastId
    /// + 1. Every config reload overwrites it.
    /// </summary>
    private int lastId;
    private readonly Log log;

    private readonly FirebasePush firebasePush;
    private readonly ApplePush2 applePush2;
    private readonly  MQTTnetHandler mqttHandler;

    /// <summary>
    /// Each prefix is matched against the start of the second ESPA data field and can be overridden
    /// in appSettings. The defaults end in a space, so the remainder starts directly with the line
    /// text.
    /// </summary>
    private readonly string feuer=ConfigurationManager.AppSettings["Feuer"]??"Feuer ";
    private readonly string stoerung=ConfigurationManager.AppSettings["Stoer"] ?? "Stoer ";
    private readonly string abschaltung=ConfigurationManager.AppSettings["Absch."] ?? "Absch. ";
    private readonly string voralarm=ConfigurationManager.AppSettings["Voralarm"] ?? "Voralarm ";

    /// <summary>
    /// These are keyed by line string and hold, in order, the description used as Location, the
    /// detector type used as Info, and the lines whose alerts are dropped. HandleLoadedInformation
    /// clears and refills all three.
    /// </summary>
    private readonly ConcurrentDictionary<string, string>
      linenBezeichnungen = new ConcurrentDictionary<string, string>();
    private readonly ConcurrentDictionary<string, string>
      linenMelderart = new ConcurrentDictionary<string, string>();
    private readonly ConcurrentDictionary<string, string>
      ignoredLines = new ConcurrentDictionary<string, string>();
    private readonly List<IAlertHandler>
      alertHandler= new List<IAlertHandler>();

    public EspaEventHandler(Log log) 
    {
      this.log = log;

      mqttHandler = new MQTTnetHandler(log);
      applePush2 = new ApplePush2(log, mqttHandler);
      firebasePush = new FirebasePush(log, mqttHandler);
      var printHandler = new PrintHandler(log);

      mqttHandler.SetConfigCallback(LoadConfigInfo);
      mqttHandler.SetTokenCallback(applePush2.DoTokenReceived);

      alertHandler.Add(applePush2);
      alertHandler.Add(firebasePush);
      alertHandler.Add(printHandler);
      alertHandler.Add(new ServerHandler(log));
      alertHandler.Add(mqttHandler);
      
      // This load must come after the handlers are added, because HandleLoadedInformation passes
      // the config to every handler in alertHandler.
      LoadConfigInfo();
      // Only the exact lowercase value "true" prints the test page. A missing key falls back to
      // "false".
      if ("true".Equals(ConfigurationManager.AppSettings["PrintMessageOnStartup"]??"false"))
      {
        PrintStartPage(printHandler);
      }
    }

    /// <summary>
    /// Builds a fixed test alert with Id -1 and sends it only to the print handler, bypassing the
    /// other handlers and the ignored-line check.
    /// </summary>
    private static void PrintStartPage(PrintHandler printHandler)
    {
      var cookedESPA=new CookedESPAInfo
      {
        AlarmDate=DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"),
        Id=-1,
        Info="TestPage",
        Line="TestPage",
        Location="Test",
        Melder="TestMelder",
        Type="Alarm"
      };
      printHandler.HandleAlert(cookedESPA);
    }

    /// <summary>
    /// Field 1 is read as the message text and field 3's first byte picks the switch-on/off
    /// variant. The unrecognised-prefix path reads fields 0 to 4. Example with the defaults: "Feuer
    /// Grp 12/3" gives Type Alarm, then FillLineInfo("Grp 12/3") gives Line "12" and Melder "3".
    /// </summary>
    public void HandleEvent(ESPAInfo info)
    {
      var cookedESPA = new CookedESPAInfo
      {
        AlarmDate = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"),
        Id=++lastId
      };
      var text = Encoding.ASCII.GetString(info.ESPAInfoData[1].Data);
      // Prefixes are tested in this order, so if one configured prefix starts another, the earlier
      // branch wins.
      if (text.StartsWith(feuer))
      {
        cookedESPA.Type = "Alarm";
        FillLineInfo(cookedESPA, text.Substring(feuer.Length));
      }
      else if (text.StartsWith(abschaltung))
      {
        // Any first byte other than these two is treated as a fault, logged, and typed Störung.
        if (0x31 == info.ESPAInfoData[3].Data[0])
        {
          cookedESPA.Type = "Anschaltung";
        }
        else if (0x33 == info.ESPAInfoData[3].Data[0])
        {
          cookedESPA.Type = "Abschaltung";
        }
        else
        {
          cookedESPA.Type = "Störung";
          log.Warning("Alarmdaten unklar: Abschaltung mit dritter Zeile " + Encoding.ASCII.GetString(info.ESPAInfoData[3].Data),
            Log.ID_DATA, Log.CATEGORY_DATA);
        }

        FillLineInfo(cookedESPA, text.Substring(abschaltung.Length));
      }
      else if (text.StartsWith(stoerung))
      {
        cookedESPA.Type = "Störung";
        FillLineInfo(cookedESPA, text.Substring(stoerung.Length));
      }
      else if (text.StartsWith(voralarm))
      {
        cookedESPA.Type = "Voralarm";
        FillLineInfo(cookedESPA, text.Substring(voralarm.Length));
      }
      else
      {
        // With no known prefix, all five fields are logged, the type becomes Störung, and the
        // whole text is parsed as line info.
        log.Warning("Alarmdaten unklar:"
          +Encoding.ASCII.GetString(info.ESPAInfoData[0].Data)+":"
          +Encoding.ASCII.GetString(info.ESPAInfoData[1].Data)+":"
          +Encoding.ASCII.GetString(info.ESPAInfoData[2].Data)+":"
          +Encoding.ASCII.GetString(info.ESPAInfoData[3].Data)+":"
          +Encoding.ASCII.GetString(info.ESPAInfoData[4].Data), Log.ID_DATA, Log.CATEGORY_DATA);
        cookedESPA.Type = "Störung";
        FillLineInfo(cookedESPA, text);
      }

      FillLocationInfo(cookedESPA, info);

      // The ignore check uses Line after FillLineInfo has normalised it. All threads share the
      // same cookedESPA object.
      if (!ignoredLines.ContainsKey(cookedESPA.Line))
      {
        foreach (var handler in alertHandler)
        {
          var threadName = handler.GetType().Name;
          var thread = new Thread(new TempAlertHandler(handler, cookedESPA, log).Handle)
          {
            Name = threadName
          };
          thread.Start();
        }
      }
    }

    /// <summary>
    /// On success the response is parsed and cached. Any exception, whether from the network, JSON
    /// parsing or the file write, lands in the catch block and falls back to the cached file.
    /// </summary>
    internal void LoadConfigInfo()
    {
      try
      {
        var request = WebRequest.Create(ConfigurationManager.AppSettings["ConfigURL"]);
        var username = ConfigurationManager.AppSettings["ConfigUser"];
        var password = ConfigurationManager.AppSettings["ConfigPass"];
        var usernameAndPassword = username + ":" + password;
        var authorizationHeader = Convert.ToBase64String(Encoding.UTF8.GetBytes(usernameAndPassword));
        authorizationHeader = "Basic " + authorizationHeader;
        request.Headers.Add("Authorization", authorizationHeader);
        // The header is sent as an empty string when the assembly has no version.
        request.Headers.Add("ServiceVersion", typeof(EspaEventHandler).Assembly.GetName().Version?.ToString()??"");
        string result;
        using (var reader = new StreamReader(request.GetResponse().GetResponseStream(),
          Encoding.UTF8))
        {
          result = reader.ReadToEnd();
        }
        HandleLoadedInformation(result, true);
      }
      catch (Exception e)
      {
        Console.WriteLine(e);
        if (File.Exists(ConfigurationManager.AppSettings["ConfigFile"]))
        {
          // Passing false keeps the fallback from rewriting the cache. An exception while
          // decrypting or parsing here is not caught and leaves LoadConfigInfo.
          HandleLoadedInformation(Decrypt(File.ReadAllText(ConfigurationManager.AppSettings["ConfigFile"])), false);
          log.Warning("Could not connect to config server. Using old config values.", Log.ID_DATA, Log.CATEGORY_NETWORK);
        }
        else
        {
          log.Error("Could not connect to config server. No config availabe!", Log.ID_DATA, Log.CATEGORY_NETWORK);
        }
      }
    }

    /// <summary>
    /// Starts each handler's ComCompleted on its own thread, all named "ComComplete".
    /// </summary>
    internal void ComCompleted()
    {
      foreach (var handler in alertHandler)
      {
        var thread = new Thread(handler.ComCompleted)
        {
          Name = "ComComplete"
        };
        thread.Start();
      }
    }
    
    /// <summary>
    /// The maps are cleared before refilling, so lines dropped from the config stop matching. For
    /// duplicate lines in LineInformation the last entry wins. When writeFile is true, the raw
    /// received text, not a re-serialised object, is encrypted into ConfigFile.
    /// </summary>
    private void HandleLoadedInformation(string text, bool writeFile)
    {
      var configInformation = JsonConvert.DeserializeObject<ConfigInformation>(text);
      linenBezeichnungen.Clear();
      linenMelderart.Clear();
      ignoredLines.Clear();
      foreach (var lineInformation in configInformation.LineInformation)
      {
        linenBezeichnungen[lineInformation.Line] = lineInformation.Description;
        linenMelderart[lineInformation.Line] = lineInformation.Type;
      }

      foreach (var s in configInformation.IgnoredLines)
      {
        ignoredLines[s] = s;
      }

      lastId = configInformation.LastId;

      foreach (var handler in alertHandler)
      {
        try
        {
          // Each SetConfig is isolated, so one failing handler does not stop the rest from
          // receiving the config.
          handler.SetConfig(configInformation);
        }
        catch (Exception e)
        {
          log.Error("SetConfig failed " + e, Log.ID_DATA, Log.CATEGORY_DATA);
        }
      }

      if (writeFile)
      {
        File.WriteAllText(ConfigurationManager.AppSettings["ConfigFile"], Encrypt(text));
      }
    }

    /// <summary>
    /// Location falls back to the whole raw second field, prefix included. Info is looked up by the
    /// exact line first, then by its numeric form, so "007" can match "7". If neither matches, Info
    /// is left unset.
    /// </summary>
    private void FillLocationInfo(CookedESPAInfo cookedESPA, ESPAInfo info)
    {
      if (linenBezeichnungen.TryGetValue(cookedESPA.Line, out var location))
      {
        cookedESPA.Location = location;
      }
      else
      {
        cookedESPA.Location = Encoding.ASCII.GetString(info.ESPAInfoData[1].Data);
      }

      if (linenMelderart.TryGetValue(cookedESPA.Line, out var melderart))
      {
        cookedESPA.Info = melderart;
      }
      else
      {
        int iLine;
        if (int.TryParse(cookedESPA.Line,out iLine))
        {
          if (linenMelderart.TryGetValue(iLine.ToString(), out var iMelderart))
          {
            cookedESPA.Info = iMelderart;
          }
        }
      }
    }

    /// <summary>
    /// A leading "Grp" skips four characters, the prefix plus one separator. Example: "Grp 007/2"
    /// gives startIdx 4 and pos 7, so Line is "007" and Melder is "2". Because descriptions contain
    /// "7", Line then becomes "7". Without '/', Melder stays unset.
    /// </summary>
    private void FillLineInfo(CookedESPAInfo cookedESPA, string info)
    {
      var startIdx = info.IndexOf("Grp")==0?4:0;
      var pos = info.IndexOf('/');
      if (pos == -1)
      {
        cookedESPA.Line = info.Substring(startIdx);
      }
      else
      {
        // Math.Max keeps the length at zero when '/' comes before startIdx. For example, "Grp/1"
        // has pos 3 and gives an empty Line.
        cookedESPA.Line = info.Substring(startIdx, Math.Max(0, pos - startIdx));
        cookedESPA.Melder = info.Substring(pos + 1);
      }

      // The numeric form replaces Line only when a description exists for it. Otherwise the text
      // form, such as "007", is kept.
      if (int.TryParse(cookedESPA.Line, out var iLine))
      {
        if (linenBezeichnungen.ContainsKey(iLine.ToString()))
        {
          cookedESPA.Line = iLine.ToString();
        }
      }
    }

    /// <summary>
    /// A 32-byte key is derived with Rfc2898DeriveBytes and used with zero padding. The result is
    /// Base64 text, which Decrypt reverses.
    /// </summary>
    public static string Encrypt(string plainText) {

      var byteArray = Encoding.UTF8.GetBytes(plainText);
      byte[] baKey;
      using (var pdb = new Rfc2898DeriveBytes(PasswordHash, Encoding.ASCII.GetBytes(SaltKey))) {
        baKey = pdb.GetBytes(32);     //Returns a new byte array containing the pseudo-random key.
      }

      using (var encryptor = new RijndaelManaged { Mode = CipherMode.CBC, Padding = PaddingMode.Zeros, }) {
            
        ICryptoTransform transform = encryptor.CreateEncryptor(baKey, Encoding.ASCII.GetBytes(VIKey));
        using (var memStream = new MemoryStream()) {
          using (var cryptoStream = new CryptoStream(memStream, transform, CryptoStreamMode.Write)) {
            cryptoStream.Write(byteArray, 0, byteArray.Length);
            cryptoStream.FlushFinalBlock();
                        
            return Convert.ToBase64String(memStream.ToArray());
          }
        }
      }
    }

    /// <summary>
    /// Decrypts with no padding in a single Read into a buffer the size of the ciphertext, then
    /// trims trailing NUL characters to strip the zero padding. Plaintext that itself ends in NULs
    /// loses them.
    /// </summary>
    public static string Decrypt(string encryptedText) {
      var byteArray = Convert.FromBase64String(encryptedText);
      byte[] returnValue = null;
      byte[] baKey;
      using (var pdb = new Rfc2898DeriveBytes(PasswordHash, Encoding.ASCII.GetBytes(SaltKey))) {
        baKey = pdb.GetBytes(32);     //Returns a new byte array containing the pseudo-random key.
      }

      int decBytes = 0;
      using (var decryptor = new RijndaelManaged { Mode = CipherMode.CBC, Padding = PaddingMode.None, }) {
        ICryptoTransform transform = decryptor.CreateDecryptor(baKey, Encoding.ASCII.GetBytes(VIKey));
        using (var memStream = new MemoryStream(byteArray)) {
          using (var cryptoStream = new CryptoStream(memStream, transform, CryptoStreamMode.Read)) {
            returnValue = new byte[byteArray.Length];
            decBytes = cryptoStream.Read(returnValue, 0, returnValue.Length);
          }
        }
      }

      var str = Encoding.UTF8.GetString(returnValue,0,decBytes);
      return str.TrimEnd("\x0".ToCharArray());
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Only the MQTT and Apple handlers are disposed here. The log was supplied by the caller and
    /// is left to it.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
      if (disposing)
      {
        mqttHandler.Dispose();
        applePush2.Dispose();
      }
    }

    /// <summary>
    /// Binds one handler and one alert so the pair can run as a parameterless thread start. Every
    /// exception is caught and logged, so a failing handler cannot end the process through an
    /// unhandled thread exception.
    /// </summary>
    private class TempAlertHandler
    {
      private readonly IAlertHandler handler;
      private readonly CookedESPAInfo c;
      private readonly Log log;

      public TempAlertHandler(IAlertHandler handler, CookedESPAInfo c, Log l)
      {
        this.handler = handler;
        this.c = c;
        log = l;
      }

      public void Handle()
      {
        try
        {
          handler.HandleAlert(c);
        }
        catch (Exception e)
        {
          log.Error("Exception in EventHandler: "+e , Log.ID_DATA, Log.CATEGORY_NETWORK);
        }
      }
    }
  }
}
