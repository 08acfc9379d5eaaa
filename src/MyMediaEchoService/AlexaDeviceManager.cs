/*
 * Keeps a registry of Alexa devices keyed by device ID. The registry is loaded from a file in the
 * user-specific directory when the manager is constructed and written back in full after each
 * change. A new ID gets a generated "Alexa Device N" name, which a caller can replace with a
 * friendly name, and devices can be looked up or forgotten. Add, Get, SetFriendlyName, Forget and
 * Save all lock on the manager instance, and each call that changes the dictionary saves it before
 * returning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using MyMediaEchoWeb.Models;

namespace MyMediaEchoService
{
    public class AlexaDeviceManager
    {
        /// <summary>
        /// Starts empty, so a missing file, or a load that throws before assignment, leaves a
        /// manager with no devices rather than a null dictionary.
        /// </summary>
        public Dictionary<string, AlexaDevice> AlexaDevices = new Dictionary<string,AlexaDevice>();

        public AlexaDeviceManager()
        {
            try
            {
                var path = Path.Combine(ConfigurationStatic.UserSpecificDirectory, ConfigurationStatic.AlexaDevicesFile);
                if (File.Exists(path))
                {
                    AlexaDevices = PersistanceManager.DeSerializeObject<Dictionary<string, AlexaDevice>>(path);
                    // A null result from deserialization is treated as an unreadable file: the
                    // dictionary is reset and the empty set is saved over the file.
                    if (AlexaDevices == null)
                    {
                        Logger.Log("Cannot read Alexa Devices from file, therefore resetting...");
                        AlexaDevices = new Dictionary<string, AlexaDevice>();
                        Save();
                    }
                    //This bit stops the json object expanding massively - see MyMediaRestService for more info, it's a circular reference
                    foreach (var device in AlexaDevices.Values)
                        device.NowPlayingInfo = new NowPlayingInfo();

                }
            }
            catch (Exception Ex)
            {
                // Any failure while loading is logged and swallowed, leaving AlexaDevices as it
                // was when the exception was raised.
                Logger.Log("Error - " + Ex.ToString());
            }
        }

        /// <summary>
        /// Serializes the whole dictionary to the devices file. Errors are logged, not thrown, so
        /// callers such as Add cannot tell whether the write succeeded.
        /// </summary>
        public void Save()
        {
            try
            {
                // Add, SetFriendlyName and Forget call Save while already holding this lock;
                // Monitor locks are reentrant, so the nested lock does not block.
                lock (this)
                {
                    var path = Path.Combine(ConfigurationStatic.UserSpecificDirectory, ConfigurationStatic.AlexaDevicesFile);
                    PersistanceManager.SerializeObject<Dictionary<string, AlexaDevice>>(AlexaDevices, path);
                }
            }
            catch (Exception Ex)
            {
                Logger.Log("Error - " + Ex.ToString());
            }
        }

        private string AlexaDeviceName(int index)
        {
            // Example: index 3 gives "Alexa Device 3".
            return "Alexa Device "+index;
        }
        public void Add(string deviceId)
        {
            lock (this)
            {
                // An ID that is already registered is left untouched, so a repeated Add keeps the
                // existing name and does not save.
                if (!AlexaDevices.ContainsKey(deviceId))
                {
                    var device = new AlexaDevice() { DeviceId = deviceId };
                    // Searches upward from 1 for the lowest number not already used as a name:
                    // with devices named "Alexa Device 1" and "Alexa Device 3", index stops at 2.
                    var index = 1;
                    //If someone has renamed a device to something like "Alexa Device 5", we need to keep it real!
                    while (AlexaDevices.Values.Any(x => x.Name == AlexaDeviceName(index)))
                        index++;
                    device.Name = AlexaDeviceName(index);
                    AlexaDevices.Add(deviceId, device);
                    Save();
                }
            }
        }

        /// <summary>
        /// Returns the stored object itself, so changes a caller makes to it affect the registry
        /// but are not written until some later Save.
        /// </summary>
        public AlexaDevice Get(string deviceId)
        {
            lock (this)
            {
                if (AlexaDevices.ContainsKey(deviceId))
                    return AlexaDevices[deviceId];
                else
                    return null;
            }
        }

        public void SetFriendlyName(string deviceId, string friendlyName)
        {
            lock (this)
            {
                // A null name throws ArgumentNullException, and a name that is empty after
                // trimming, such as "   ", throws a plain Exception. Names are not checked against
                // other devices, so two devices may share one.
                if (friendlyName == null)
                    throw new ArgumentNullException("friendlyName");
                friendlyName = friendlyName.Trim();
                if (friendlyName == "")
                    throw new Exception("friendlyName cannot be empty");
                // An unknown device ID throws rather than creating an entry.
                if (AlexaDevices.ContainsKey(deviceId))
                {
                    AlexaDevices[deviceId].Name = friendlyName;
                    Save();
                }
                else
                    throw new Exception("Device not found");
            }
        }

        /// <summary>
        /// Removes the device and saves; an unknown ID throws "Device not found".
        /// </summary>
        public void Forget(string deviceId)
        {
            lock (this)
            {
                if (AlexaDevices.ContainsKey(deviceId))
                {
                    AlexaDevices.Remove(deviceId);
                    Save();
                }
                else
                    throw new Exception("Device not found");
            }

        }

    }
}
