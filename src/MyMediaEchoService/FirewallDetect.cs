/*
 * Looks up the installed antivirus and firewall products through the WMI Security Center namespace
 * on the local machine. Each product's display name is joined into one comma-separated string and
 * logged. A query that fails, such as one against a namespace that does not exist, yields an empty
 * string rather than an exception.
 */
using System;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;

namespace MyMediaEchoService
{
  public static class FirewallDetect
  {
    public static string GetAntivirus()
    {
      string av = GetProduct("AntivirusProduct");
      Logger.Log("Detected antivirus: " + av);
      return av;
    }

    public static string GetFirewall()
    {
      string fw = GetProduct("FirewallProduct");
      Logger.Log("Detected firewall: " + fw);
      return fw;
    }

    /// <summary>
    /// Queries the given Security Center class and keeps only instances that expose both a
    /// displayName and a pathToSignedProductExe property. Any exception from the query or the
    /// projection is logged and turns into an empty result.
    /// </summary>
    public static string GetProduct(string classname)
    {
      try
      {
        using var wmiData = new ManagementObjectSearcher(
                  string.Format(@"\\{0}\root\SecurityCenter2", Environment.MachineName),
                  string.Format("SELECT * FROM {0}", classname));

        using var data = wmiData.Get();
        // Single is safe here only because the Where filter above already ensured each property
        // name is present.
        var products = data
            .OfType<ManagementObject>()
            .Select(i => i.Properties.OfType<PropertyData>())
            .Where(pd => pd.Any(p => p.Name == "displayName") && pd.Any(p => p.Name == "pathToSignedProductExe"))
            .Select(pd => new
            {
              Name = pd.Single(p => p.Name == "displayName").Value,
              Path = pd.Single(p => p.Name == "pathToSignedProductExe").Value,
            }).ToArray();

        string names = "";
        // Several products are joined with a comma between them.
        foreach (var product in products)
        {
          names = names + (names == "" ? "" : ", ") + product.Name;
        }

        // The joined string is then abbreviated by plain substring replacement of two fixed
        // product words.
        names = names.Replace("McAfee", "MA");
        names = names.Replace("VirusScan", "VS");

        return names;

      }
      catch (Exception ex)
      {
        Logger.Log("Cannot determine " + classname + " (normal on Windows Server platforms) - " + ex.ToString());
        return "";
      }
    }

  }
}
