/*
 * Credential holds one mapped network share: its drive letter, share URI, user name and password
 * encrypted by CredentialStore. DriveInfoPassive copies each DriveInfo into plain data-contract
 * properties, so callers never touch live drive objects that can throw. CredentialStore.Migrate
 * compares these Name values (such as "Z:\") against candidate letters to skip letters already in
 * use.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.IO.Ports;
using System.ServiceModel;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Description;
using MyMediaEchoService;
using System.IO;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace MyMediaEchoService
{
    public class Credential
    {
        /// <summary>
        /// Defaults to "" rather than null. CredentialStore.Migrate treats both null and "" as "no
        /// drive allocated", and GetCredential calls ToLower on this value.
        /// </summary>
        private string _LocalDrive = "";
        public string LocalDrive { get { return _LocalDrive; } set { _LocalDrive = value; } }
        public string URI { get; set; }
        public string Username { get; set; }
        /// <summary>
        /// Bytes produced by RSA encryption with the stored public key; CredentialStore.GetPassword
        /// decrypts them with the private key from the key container.
        /// </summary>
        public byte[] EncryptedPassword { get; set; }
    }

    [DataContract]
    public class DriveInfoPassive
    {
        [DataMember]
        public long AvailableFreeSpace { get; set; }

        [DataMember]
        public string DriveFormat { get; set; }

        [DataMember]
        public System.IO.DriveType DriveType { get; set; }

        [DataMember]
        public Boolean IsReady { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public DirectoryInfo RootDirectory { get; set; }

        [DataMember]
        public long TotalFreeSpace { get; set; }

        [DataMember]
        public long TotalSize { get; set; }

        [DataMember]
        public string VolumeLabel { get; set; }

        /// <summary>
        /// Name is copied outside the try block, so every drive appears in the result even when
        /// reading its other properties fails. When IsReady is false, the size, format, label and
        /// root fields keep their defaults (0 or null).
        /// </summary>
        public static DriveInfoPassive[] GetDrives()
        {
            // Wrapper class for DriveInfo -- 
            // particularly problematic is VolumeLabel -- if a network drive is disconnected it throws System.IO.IOException
            List<DriveInfoPassive> ret = new List<DriveInfoPassive>();
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                DriveInfoPassive d = new DriveInfoPassive();
                d.Name = drive.Name;
                try
                {
                    d.DriveType = drive.DriveType;
                    d.IsReady = drive.IsReady;
                    if (d.IsReady)
                    {
                        d.AvailableFreeSpace = drive.AvailableFreeSpace;
                        d.DriveFormat = drive.DriveFormat;
                        // The label has its own try so that a failure here leaves VolumeLabel null
                        // but still fills RootDirectory and the sizes. Without it, the outer catch
                        // would skip those fields.
                        try
                        {
                            d.VolumeLabel = drive.VolumeLabel;
                        }
                        catch (Exception e)
                        {
                        }
                        d.RootDirectory = drive.RootDirectory;
                        d.TotalFreeSpace = drive.TotalFreeSpace;
                        d.TotalSize = drive.TotalSize;

                    }
                }
                catch (Exception e3)
                {
                }
                // Reached whether or not the property reads above threw.
                ret.Add(d);
            }
            return ret.ToArray();
        }
    }
}
