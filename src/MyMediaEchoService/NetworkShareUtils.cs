using System;
using System.IO;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.InteropServices;
using System.Management;

namespace MyMediaEchoService
{
    public class NetworkShareUtils
    {

        private const int RESOURCE_CONNECTED = 0x00000001;
        private const int RESOURCE_GLOBALNET = 0x00000002;
        private const int RESOURCE_REMEMBERED = 0x00000003;

        private const int RESOURCETYPE_ANY = 0x00000000;
        private const int RESOURCETYPE_DISK = 0x00000001;
        private const int RESOURCETYPE_PRINT = 0x00000002;

        private const int RESOURCEDISPLAYTYPE_GENERIC = 0x00000000;
        private const int RESOURCEDISPLAYTYPE_DOMAIN = 0x00000001;
        private const int RESOURCEDISPLAYTYPE_SERVER = 0x00000002;
        private const int RESOURCEDISPLAYTYPE_SHARE = 0x00000003;
        private const int RESOURCEDISPLAYTYPE_FILE = 0x00000004;
        private const int RESOURCEDISPLAYTYPE_GROUP = 0x00000005;

        private const int RESOURCEUSAGE_CONNECTABLE = 0x00000001;
        private const int RESOURCEUSAGE_CONTAINER = 0x00000002;

        private const int CONNECT_INTERACTIVE = 0x00000008;
        private const int CONNECT_PROMPT = 0x00000010;
        private const int CONNECT_REDIRECT = 0x00000080;
        private const int CONNECT_UPDATE_PROFILE = 0x00000001;
        private const int CONNECT_COMMANDLINE = 0x00000800;
        private const int CONNECT_CMD_SAVECRED = 0x00001000;

        private const int CONNECT_LOCALDRIVE = 0x00000100;

        private const int NO_ERROR = 0;

        private const int ERROR_ACCESS_DENIED = 5;
        private const int ERROR_BAD_NETPATH = 53;
        private const int ERROR_ALREADY_ASSIGNED = 85;
        private const int ERROR_BAD_DEVICE = 1200;
        private const int ERROR_BAD_NET_NAME = 67;
        private const int ERROR_BAD_NET_RESP = 58;
        private const int ERROR_BAD_PROVIDER = 1204;
        private const int ERROR_CANCELLED = 1223;
        private const int ERROR_EXTENDED_ERROR = 1208;
        private const int ERROR_INVALID_ADDRESS = 487;
        private const int ERROR_INVALID_PARAMETER = 87;
        private const int ERROR_INVALID_PASSWORD = 1216;
        private const int ERROR_MORE_DATA = 234;
        private const int ERROR_NO_MORE_ITEMS = 259;
        private const int ERROR_NO_NET_OR_BAD_PATH = 1203;
        private const int ERROR_NO_NETWORK = 1222;
        private const int ERROR_SESSION_CREDENTIAL_CONFLICT = 1219;
        private const int ERROR_LOGON_FAILURE = 1326;
        private const int ERROR_BAD_PROFILE = 1206;
        private const int ERROR_CANNOT_OPEN_PROFILE = 1205;
        private const int ERROR_DEVICE_IN_USE = 2404;
        private const int ERROR_NOT_CONNECTED = 2250;
        private const int ERROR_OPEN_FILES = 2401;
        private const int ERROR_NO_SUCH_LOGON_SESSION = 1312;


        private struct ErrorClass
        {

            #region Fields (2)

            public int num;
            public string message;

            #endregion Fields

            #region Constructors (1)

            public ErrorClass(int num, string message)
            {
                this.num = num; this.message = message;
            }

            #endregion Constructors
        }

        /// <summary>
        /// Maps Win32 network error codes to log text; lookup is a linear scan that returns the
        /// first match, so a repeated code such as ERROR_EXTENDED_ERROR only ever yields its first
        /// entry.
        /// </summary>
        private static ErrorClass[] ERROR_LIST = new ErrorClass[] 
        {
            new ErrorClass(ERROR_ACCESS_DENIED, "Access Denied"),
            new ErrorClass(ERROR_ALREADY_ASSIGNED, "Already Assigned"),
            new ErrorClass(ERROR_BAD_DEVICE, "Bad Device"),
            new ErrorClass(ERROR_BAD_NET_NAME, "Bad Net Name"),
            new ErrorClass(ERROR_BAD_PROVIDER, "Bad Provider"),
            new ErrorClass(ERROR_CANCELLED, "Cancelled"),
            new ErrorClass(ERROR_EXTENDED_ERROR, "Extended Error"),
            new ErrorClass(ERROR_INVALID_ADDRESS, "Invalid Address"),
            new ErrorClass(ERROR_INVALID_PARAMETER, "Invalid Parameter"),
            new ErrorClass(ERROR_INVALID_PASSWORD, "Invalid Password"),
            new ErrorClass(ERROR_MORE_DATA, "More Data"),
            new ErrorClass(ERROR_NO_MORE_ITEMS, "No More Items"),
            new ErrorClass(ERROR_BAD_NET_RESP, "The specified server cannot perform the requested operation.  If you are trying to connect with no credential (or a blank / guest / anonymous account), please try again with a local user account on the target server/NAS as this may resolve the issue."),
            new ErrorClass(ERROR_NO_NET_OR_BAD_PATH, "No Net Or Bad Path"),
            new ErrorClass(ERROR_NO_NETWORK, "No Network"),
            new ErrorClass(ERROR_BAD_PROFILE, "Bad Profile"),
            new ErrorClass(ERROR_CANNOT_OPEN_PROFILE, "Cannot Open Profile"),
            new ErrorClass(ERROR_DEVICE_IN_USE, "Device In Use"),
            new ErrorClass(ERROR_EXTENDED_ERROR, "Extended Error"),
            new ErrorClass(ERROR_NOT_CONNECTED, "Not Connected"),
            new ErrorClass(ERROR_OPEN_FILES, "Open Files"),
            new ErrorClass(ERROR_SESSION_CREDENTIAL_CONFLICT, "Multiple connections to a server or shared resource by the same user, using more than one user name, are not allowed"),
            new ErrorClass(ERROR_LOGON_FAILURE, "The username or password is incorrect"),
            new ErrorClass(ERROR_BAD_NETPATH, "The network path was not found"),
            new ErrorClass(0x000004B2, "The local drive is already mapped to another path"),
            new ErrorClass(0x00000056, "Invalid password specified")
        };

        [DllImport("Netapi32.dll", CharSet=CharSet.Unicode)]
        private static extern int NetShareEnum(
             string ServerName,
             int level,
             ref IntPtr bufPtr,
             uint prefmaxlen,
             ref int entriesread,
             ref int totalentries,
             ref int resume_handle
             ); 

		[DllImport("Mpr.dll")]
		private static extern int WNetUseConnection(
			IntPtr hwndOwner,
			NETRESOURCE lpNetResource,
			IntPtr lpPassword,
			string lpUserID,
            int dwFlags,
            string lpAccessName,
			string lpBufferSize,
			string lpResult
			);

		[DllImport("Mpr.dll")]
		private static extern int WNetCancelConnection2(
			string lpName,
			int dwFlags,
			bool fForce
			);

        /// <summary>
        /// Passed by reference as a class with sequential layout; the field order must match the
        /// native NETRESOURCE structure.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private class NETRESOURCE
        {
            public int dwScope = 0;
            public int dwType = 0;
            public int dwDisplayType = 0;
            public int dwUsage = 0;
            public string lpLocalName = "";
            public string lpRemoteName = "";
            public string lpComment = "";
            public string lpProvider = "";
        }

        [DataContract]
        public enum RESOURCE_USAGE : uint
        {
            [EnumMember]
            RESOURCEUSAGE_NONE = 0,
            [EnumMember]
            RESOURCEUSAGE_CONNECTABLE = 0x00000001,
            [EnumMember]
            RESOURCEUSAGE_CONTAINER = 0x00000002,
            [EnumMember]
            RESOURCEUSAGE_NOLOCALDEVICE = 0x00000004,
            [EnumMember]
            RESOURCEUSAGE_SIBLING = 0x00000008,
            [EnumMember]
            RESOURCEUSAGE_ATTACHED = 0x00000010,
            [EnumMember]
            RESOURCEUSAGE_ALL = (RESOURCEUSAGE_CONNECTABLE | RESOURCEUSAGE_CONTAINER | RESOURCEUSAGE_ATTACHED),
        }

        [DataContract]
        public struct NetResource
        {
            /// <summary>
            /// The scope of the enumeration
            /// </summary>
            [DataMember]
            public RESOURCE_SCOPE dwScope;

            /// <summary>
            /// The type of the enumeration
            /// </summary>
            [DataMember]
            public RESOURCE_TYPE dwType;

            /// <summary>
            /// The display type of the enumeration
            /// </summary>
            [DataMember]
            public RESOURCE_DISPLAYTYPE dwDisplayType;

            /// <summary>
            /// The resource usage of an enumeration
            /// </summary>
            [DataMember]
            public RESOURCE_USAGE dwUsage;

            /// <summary>
            /// A pointer to the name of a local device if this is a connection. If this member is non-NULL, then a connection is desired or exists between the lpLocalName device and the resource pointed to by the lpRemoteName member.
            /// </summary>
            [MarshalAs(UnmanagedType.LPTStr)]
            [DataMember]
            public string lpLocalName;

            /// <summary>
            /// A pointer to a string that identifies the network name of a local or remote resource. For local resources, the resource name is the path of the network shared resource, path of a directory on the remote system, or path of a print or device share on the net. If a connection is requested, this field points to the remote name of the entry to connect. 
            /// </summary>
            [MarshalAs(UnmanagedType.LPTStr)]
            [DataMember]
            public string lpRemoteName;

            /// <summary>
            /// A pointer to a string that contains a comment supplied by the network provider. 
            /// </summary>
            [MarshalAs(UnmanagedType.LPTStr)]
            [DataMember]
            public string lpComment;

            /// <summary>
            /// A pointer to a string that contains the name of the provider that owns the resource
            /// </summary>
            [MarshalAs(UnmanagedType.LPTStr)]
            [DataMember]
            public string lpProvider;
        }

        public enum RESOURCE_SCOPE : uint
        {
            /// <summary>
            /// Enumerate currently connected resources.
            /// </summary>
            RESOURCE_CONNECTED = 1,

            /// <summary>
            /// Enumerate all resources on the network.
            /// </summary>
            RESOURCE_GLOBALNET = 2,

            /// <summary>
            /// Enumerate remembered (persistent) connections.
            /// </summary>
            RESOURCE_REMEMBERED = 3,

            /// <summary>
            /// Enumerate recently used connections. This value is not supported for end-user software development  and should not be implemented.
            /// </summary>
            RESOURCE_RECENT = 4,

            /// <summary>
            /// Enumerate the resources that use the specified context, see  lpNetResource remarks. The method uses the resource specified by the content if the lpNetResource is NULL. The calling process must call  WNetEnumResource with a homogenous group of resources. The calling process must not mix network and domain resources in same call. 
            /// </summary>
            RESOURCE_CONTEXT,
        }

        public enum RESOURCE_TYPE : uint
        {
            RESOURCETYPE_ANY = 0,

            RESOURCETYPE_DISK = 0x00000001,

            RESOURCETYPE_PRINT = 0x00000002,

            /// <summary>
            /// A reserved value similar to to RESOURCETYPE_DISK. To get a list of all disk resources on a network, specify  RESOURCE_DISK, RESOURCE_DISK, and  RESOURCEUSAGE_CONTAINER in a WNetOpenEnum call.
            /// </summary>
            RESOURCETYPE_RESERVED = 0x00000008,
        }

        // This enumeration dictates the types of the information that can be enumerated.
        public enum RESOURCE_DISPLAYTYPE : uint
        {
            /// <summary>
            /// The method enumerates resources n a container-specific order. Applications can use this display type to display a generic, hierarchical view of network resources.
            /// </summary>
            RESOURCEDISPLAYTYPE_GENERIC = 0x0,

            /// <summary>
            /// Enumerates the resources in domain-oriented order. Applications use this display type to display the hierarchical view of network resources under a domain.
            /// </summary>
            RESOURCEDISPLAYTYPE_DOMAIN = 0x00000001,

            /// <summary>
            /// Enumerates the resources on a server.
            /// </summary>
            RESOURCEDISPLAYTYPE_SERVER = 0x00000002,

            /// <summary>
            /// Enumerates the shares on a server.
            /// </summary>
            RESOURCEDISPLAYTYPE_SHARE = 0x00000003,

            /// <summary>
            /// Typically enumerates a file.
            /// </summary>
            RESOURCEDISPLAYTYPE_FILE = 0x00000004,

            /// <summary>
            /// Enumerates a network provider specific group. Applications use this identifier to display a group resource found within the namespace of a specific network provider.
            /// </summary>
            RESOURCEDISPLAYTYPE_GROUP = 0x00000005,

            /// <summary>
            /// Enumerates a network. Applications use this display type to display a hierarchical view of network resources under a network entity.
            /// </summary>
            RESOURCEDISPLAYTYPE_NETWORK = 0x00000006,

            /// <summary>
            /// Enumerates the root of hierarchy.
            /// </summary>
            RESOURCEDISPLAYTYPE_ROOT = 0x00000007,

            /// <summary>
            /// Administrate a share.
            /// </summary>
            RESOURCEDISPLAYTYPE_SHAREADMIN = 0x00000008,

            /// <summary>
            /// Enumerates a network-specific directory.
            /// </summary>
            RESOURCEDISPLAYTYPE_DIRECTORY = 0x00000009,

            RESOURCEDISPLAYTYPE_TREE = 0x0000000A,
            RESOURCEDISPLAYTYPE_NDSCONTAINER = 0x0000000B

        }

		[DllImport("MPR.dll", CharSet = CharSet.Auto)]
        private static extern int WNetEnumResource(IntPtr hEnum, ref int lpcCount, IntPtr lpBuffer, ref int lpBufferSize);

		[DllImport("MPR.dll", CharSet = CharSet.Auto)]
		private static extern int WNetOpenEnum(RESOURCE_SCOPE dwScope, RESOURCE_TYPE dwType, RESOURCE_USAGE dwUsage, [In, MarshalAs (UnmanagedType.AsAny)]
			object /* NETRESOURCE */ lpNetResource, out IntPtr lphEnum);

		[DllImport("MPR.dll", CharSet = CharSet.Auto)]
		private static extern int WNetCloseEnum(IntPtr hEnum);

        /// <summary>
        /// Linear search; unknown codes fall back to a text that includes the number.
        /// </summary>
        private static string getErrorForNumber(int errNum)
        {
            foreach (ErrorClass er in ERROR_LIST)
            {
                if (er.num == errNum) return er.message;
            }
            return "Error: Unknown, " + errNum;
        }




        /// <summary>
        /// Remaps every saved credential in turn while holding the store lock, so the list cannot
        /// change during the loop. Failures are logged and do not stop the remaining entries.
        /// </summary>
        public static void ReconnectToSavedCredentials()
        {
            try
            {
                lock (CredentialStore.Lock)
                {
                    List<Credential> saved = CredentialStore.Credentials;
                    Logger.Log("Attempting to reconnect using saved credentials...");
                    foreach (Credential c in saved)
                    {
                        try
                        {
                            Logger.Log("Creating connection " + c.LocalDrive + ": to " + c.URI + " using user account " + c.Username + "...");
                            string error = connectToRemote(c.LocalDrive, false);
                            if (error == null) Logger.Log("Success");
                            else Logger.Log("Error - " + error);
                        }
                        catch (Exception ex)
                        {
                            Logger.Log("Error - " + ex.ToString());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception here is logged and swallowed, so the caller never sees a failure
                // from reconnecting.
                Logger.Log("Error - " + ex.ToString());
            }
        }

        /// <summary>
        /// Looks up the saved credential for a drive letter and maps it. Returns null on success,
        /// or an error message, including when no credential is stored.
        /// </summary>
        public static string connectToRemote(string localPath, bool rollBack)
        {
            Credential c = CredentialStore.GetCredential(localPath);
            if (c == null) return "No credential found";
            string userName = c.Username;
            System.Security.SecureString password = CredentialStore.GetPassword(c);
            IntPtr passwordPtr = new IntPtr();
            try
            {
                // Create addition parameters needed for WNetUseConnection

                Logger.Log("Trying to disconnect first from " + c.URI);
                // Any existing mapping of the drive letter or URI is cancelled first, because a
                // live connection to the same server under another user name makes the new
                // connection fail with the credential conflict error.
                string disconnectResp = disconnectRemote(c);
                if (disconnectResp == null) Logger.Log("Success");
                else Logger.Log("Response was - " + disconnectResp);

                Logger.Log("Now trying to connect to " + c.URI + " using username " + userName + "...");
                // Allocated only after the disconnect so the plain-text copy exists for as short a
                // time as possible; if anything before this throws, passwordPtr is still zero when the
                // finally block runs.
                passwordPtr = Marshal.SecureStringToGlobalAllocAnsi(password);
                
                NETRESOURCE nr = new NETRESOURCE();
                nr.dwType = RESOURCETYPE_DISK;
                nr.lpRemoteName = c.URI;
                nr.lpLocalName = c.LocalDrive + ":";

                // The password goes across as an ANSI global buffer built from the SecureString;
                // the finally block zeroes and frees it whatever the outcome.
                int ret = WNetUseConnection(IntPtr.Zero, nr, passwordPtr, userName, CONNECT_UPDATE_PROFILE, null, null, null);
                if (ret == ERROR_NO_SUCH_LOGON_SESSION && !userName.Contains(@"\"))
                {
                    // if there is no such logon session, it may be due to a NAS where the user
                    // didn't specify the local domain, so try again with local domain added.
                    string hostname = c.URI.Replace(@"\\", @"\").Split('\\')[1];
                    string qualifiedUserName = hostname + @"\" + userName;
                    ret = WNetUseConnection(IntPtr.Zero, nr, passwordPtr, qualifiedUserName, CONNECT_UPDATE_PROFILE, null, null, null);
                }
                string response = null;
                // Nonzero means failure; the returned message comes from the error table, or
                // "Error: Unknown, n" for codes it does not list.
                if (ret != 0)
                {
                    response = getErrorForNumber(ret);

                    // Rollback cache is basically this: if it was a new entry that didn't
                    // connect, just remove it from cache, otherwise leave as is.
                    Logger.Log("Error response was " + response);
                    if(rollBack)
                    {
                        Logger.Log("Rolling back credential cache...");
                        CredentialStore.RemoveCredential(localPath);

                    }
                }
                else
                {
                    Logger.Log("Success.");
                    Logger.Log("Done.");
                }
                // Null means the connection succeeded; any other value is a message fit for
                // display.
                return response;
            }
            finally
            {
                if (passwordPtr != IntPtr.Zero) Marshal.ZeroFreeGlobalAllocAnsi(passwordPtr);
            }

        }

        /// <summary>
        /// Forces both the drive letter and the UNC path off with CONNECT_UPDATE_PROFILE, which
        /// also drops the persistent mapping. Return codes are ignored and the method always
        /// returns null.
        /// </summary>
        public static string disconnectRemote(Credential c)
        {
            if (c.LocalDrive != null && c.LocalDrive != "")
            {
                WNetCancelConnection2(c.LocalDrive+":", CONNECT_UPDATE_PROFILE, true);
            }
            if (c.URI != null && c.URI != "")
            {
                WNetCancelConnection2(c.URI, CONNECT_UPDATE_PROFILE, true);
            }
            
            return null;
        }

    }
}
