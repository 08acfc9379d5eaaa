/*
 * Keeps one shared DynamicConfiguration, fills it from a serialized file in the user directory,
 * and writes it back through Save. Load hooks the change handler once and turns saving off while
 * the file contents are merged into the cached instance. It then turns saving on, imports old
 * registry values, and fills defaults. It also locates FFmpeg and flags Norton or Avast
 * detections. Change notifications arriving through the handler while saving is enabled each
 * rewrite the file.
 */
using System;
using System.Linq;
using System.IO;

namespace MyMediaEchoService
{
	public static class DynamicConfigurationManager
	{
		/// <summary>
		/// Only ever assigned here; Load merges into this object, so references obtained earlier
		/// also see loaded values.
		/// </summary>
		static DynamicConfiguration _cached = new DynamicConfiguration();
		/// <summary>
		/// Stops repeated Load calls from attaching the handler again, which would save several
		/// times per change.
		/// </summary>
		static bool _hooked = false;
		/// <summary>
		/// Set during the file merge, so change notifications then don't write a partly merged
		/// object back over the same file.
		/// </summary>
		static bool _ignoreSave = false;

		public static DynamicConfiguration DynamicConfiguration { get { return _cached; } }

		public static void Load()
		{
			Logger.Log("Stage 1");
			            
            _ignoreSave = true;
			if (!_hooked) {
				DynamicConfiguration.PropertyChanged += _cached_PropertyChanged;
				_hooked = true;
			}
			var fileName = Path.Combine(ConfigurationStatic.UserSpecificDirectory, ConfigurationStatic.ConfigurationDataFile);
			{
				if (File.Exists (fileName)) {
					Logger.Log("Stage 2");
					var loaded = PersistanceManager.DeSerializeObject<DynamicConfiguration>(fileName);
					// An unreadable file yields null; defaults replace it and are written over the
					// file.
					if(loaded == null)
					{					
						Logger.Log("Stage 2a");
					    Logger.Log("Could not load properties, therefore resetting...");
						loaded = new DynamicConfiguration();
						PersistanceManager.SerializeObject(loaded,fileName);
					}
					Logger.Log("Stage 3");
					MergeUpdate.MergeFrom(_cached,loaded);
					Logger.Log("Stage 4");
				} else {
					// the file will be created into the user application directory on first save
				}
			}
            // Saving is re-enabled before the following steps, so migration, label and warning
            // changes can persist.
            _ignoreSave = false;
            Logger.Log("Stage 5");

            MigrateFromRegistry();
            Logger.Log("Stage 6");

            // A null or empty label falls back to the machine's host name.
            if(DynamicConfiguration.Label == null || DynamicConfiguration.Label == "")
			    DynamicConfiguration.Label = System.Net.Dns.GetHostName();
            
            FFmpegTranscoder.AutoSetFFMPEGLocation();

            Logger.Log("Stage 7");

            DynamicConfiguration.VPNConnectedWarning = DynamicConfiguration.VPNStatus.NoVPNConnected;

			// Runs after the FFmpeg lookup, so FlacSupport is cleared only if no location was
			// found.
			if (_cached.FFmpegLocation == null || _cached.FFmpegLocation== "")
				_cached.FlacSupport = false;

            Logger.Log("Stage 8");

            var firewall = FirewallDetect.GetFirewall();
            var antivirus = FirewallDetect.GetAntivirus();

            // Warnings are set only while still 0, so a value set later is not overwritten. The
            // Norton match is case-sensitive; the Avast match ignores case.
            if (DynamicConfiguration.NortonWarning == 0)
            {
                if (firewall.IndexOf("Norton")> -1 || antivirus.IndexOf("Norton") > -1)
                    DynamicConfiguration.NortonWarning = 1;
            }

            if (DynamicConfiguration.AvastWarning == 0)
            {
                if (firewall.ToLower().IndexOf("avast") > -1 || antivirus.ToLower().IndexOf("avast") > -1)
                    DynamicConfiguration.AvastWarning = 1;
            }
            Logger.Log("Stage 9");
        }

        /// <summary>
        /// Migration runs only when the old key has a FirstRun value. It copies five settings,
        /// saves them, then deletes the key so later loads skip it. Any exception, including a
        /// failed cast of a registry value, is logged and swallowed.
        /// </summary>
        static void MigrateFromRegistry()
        {
            Logger.Log("Migrating from registry...");
            try
            {
                using (var key = ConfigurationStatic.RegistryBase.OpenSubKey("Software\\weldelin\\MyMediaForAlexa"))
                {
                    if (key != null)
                    {
                        var values = key.GetValueNames();
                        if (values.Contains("FirstRun"))
                        {
                            Logger.Log("Registry settings found ... migrating...");
                            // Defaults apply when a value name is missing.
                            _cached.WaitForDebugger = (int)key.GetValue("WaitForDebugger", 0) == 1;
                            _cached.FirstRun = (int)key.GetValue("FirstRun", 1) == 1;
                            _cached.UseIP4Address = (String)key.GetValue("UseIP4Address", "");
                            _cached.MediaClientGuid = (String)key.GetValue("MediaClientGuid", "");
                            _cached.RefreshToken = (String)key.GetValue("RefreshToken", "");
                            Save();
                           
                            ConfigurationStatic.RegistryBase.DeleteSubKeyTree("Software\\weldelin\\MyMediaForAlexa");
                            Logger.Log("Done.");
                        }
                    }
                    else
                    {                    
                        Logger.Log("No registry settings found ... skipping...");
                    }
                }
            }
            catch (Exception ex)
            { 
                Logger.Log("Error migrating from registry " + ex.ToString());
            }
        }

		static void _cached_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
            Save();
		}

		public static void Save()
		{
            // While suppressed, calls are dropped rather than deferred.
            if (!_ignoreSave)
            {
                var fileName = Path.Combine(ConfigurationStatic.UserSpecificDirectory, ConfigurationStatic.ConfigurationDataFile);
                {
                    PersistanceManager.SerializeObject(_cached, fileName);
                }
            }
        }
	}
}
