using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Data.Linq;
using System.Security.Principal;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Formatting;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Web;
using System.ServiceProcess;
using System.Configuration.Install;

using System.Windows.Forms;

using Newtonsoft.Json;
using MyMediaEchoWeb.Models;

namespace MyMediaEchoService
{
    /// <summary>
    /// Named list type so a share list can be passed and serialized as one object.
    /// </summary>
    public class Shares : List<Share>
    {
        public Shares() { }
    }

    /// <summary>
    /// This is our class representing an SMB share. SMB shares can be file & printing shares.
    /// </summary>
    [DataContractAttribute()]
    public class Share
    {
        /// <summary>
        /// Disk is 0 and the low values are not separate bits, so the first four are exclusive
        /// types compared by equality. Only Special acts as a flag on top of them.
        /// </summary>
        [Flags]
        public enum ShareTypes : int
        {
            Disk = 0,
            Printer = 1,
            Device = 2,
            IPC = 3,
            Special = unchecked((int)0x80000000)
        }

        public Share() { }

        [DataMemberAttribute]
        public string Name { get; set; }

        [DataMemberAttribute]
        public string Comment { get; set; }

        [DataMemberAttribute]
        public ShareTypes ShareType { get; set; }

        [DataMemberAttribute]
        public string Path { get; set; }

        [DataMemberAttribute]
        public string QualifiedName { get; set; }
    }

    /// <summary>
    /// Lists shares through NetShareEnum, trying the detailed level first and dropping to a level
    /// without paths when that is refused.
    /// </summary>
    class NetworkShares
    {
        #region SHARE_INFO structures

        /// <summary>
        /// Defines name and type of SMB share. Info-Level 50
        /// </summary>
        /// <remarks>
        /// Available on downlevel platforms.
        /// </remarks>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        protected struct SHARE_INFO_50
        {
            /// <summary>
            /// The name is held inline as a fixed 13-character array rather than as a pointer, so
            /// it counts toward the struct size.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 13)]
            public string NetName;

            public byte bShareType;

            public ushort Flags;

            [MarshalAs(UnmanagedType.LPTStr)]
            public string Remark;

            [MarshalAs(UnmanagedType.LPTStr)]
            public string Path;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 9)]
            public string PasswordRW;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 9)]
            public string PasswordRO;

            public Share.ShareTypes ShareType
            {
                // Masking with 0x7f drops the top bit of the one-byte type, leaving only the base
                // type.
                get { return (Share.ShareTypes)(bShareType & 0x7f); }
            }
        }

        /// <summary>
        /// Defines name and type of SMB share. Info-Level 1
        /// </summary>
        /// <remarks>
        /// Available on downlevel platforms.
        /// </remarks>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        protected struct SHARE_INFO_1_9x
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 13)]
            public string NetName;

            /// <summary>
            /// With Pack = 1 this byte keeps bShareType at the offset the native layout expects.
            /// </summary>
            public byte Padding;

            public ushort bShareType;

            [MarshalAs(UnmanagedType.LPTStr)]
            public string Remark;

            public Share.ShareTypes ShareType
            {
                // Same masking as the level 50 struct but over 16 bits: 0x7fff drops the top bit.
                get { return (Share.ShareTypes)(bShareType & 0x7fff); }
            }
        }

        /// <summary>
        /// Defines name and type of SMB share. Info-Level 1
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        protected struct SHARE_INFO_1
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string NetName;

            public Share.ShareTypes ShareType;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string Remark;
        }

        /// <summary>
        /// Defines name and type of SMB share. Info-Level 2
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        protected struct SHARE_INFO_2
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string NetName;

            public Share.ShareTypes ShareType;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string Remark;

            public int Permissions;

            public int MaxUsers;

            public int CurrentUsers;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string Path;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string Password;
        };

        #endregion  // SHARE_INFO structures

        protected const int MAX_PATH = 260;
        protected const int NO_ERROR = 0;

        protected const int ERROR_ACCESS_DENIED = 5;
        protected const int ERROR_WRONG_LEVEL = 124;
        protected const int ERROR_MORE_DATA = 234;
        protected const int ERROR_NOT_CONNECTED = 2250;

        protected const int UNIVERSAL_NAME_INFO_LEVEL = 1;

        protected const int MAX_SI50_ENTRIES = 20;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        protected struct UNIVERSAL_NAME_INFO
        {
            [MarshalAs(UnmanagedType.LPTStr)]
            public string lpUniversalName;
        }

        [DllImport("mpr", CharSet = CharSet.Auto)]
        protected static extern int
        WNetGetUniversalName(string lpLocalPath, int dwInfoLevel,
            ref UNIVERSAL_NAME_INFO lpBuffer, ref int lpBufferSize);

        [DllImport("mpr", CharSet = CharSet.Auto)]
        protected static extern int
        WNetGetUniversalName(string lpLocalPath, int dwInfoLevel,
            IntPtr lpBuffer, ref int lpBufferSize);

        ///<summary>
        /// Retrieves information about each shared resource on a server. Windows NT:  This function
        /// is supported on Windows XP,Windows 2000, Windows NT 4.0, Windows NT 3.51, and Windows NT 3.5.
        ///</summary>
        ///<param name="servername"> [in] String pointer that specifies the DNS or NetBIOS name of the remote
        /// server on which the function is to execute. If this parameter is NULL, the local computer is used.</param>
        ///<param name="level"> [in] Specifies the information level of the data. This parameter can be one of the following values. Value Meaning 0 Return share name information as SHARE_INFO_0 structures. 1 Return share attribute information as SHARE_INFO_1 structures. 2 Return detailed information as SHARE_INFO_2 structures.</param>
        ///<param name="bufptr"> [out] Pointer to the buffer that receives the information. The format of this data depends on the value of the level parameter. The system allocates the memory for the buffer. Use NetApiBufferFree to free the buffer. </param>
        ///<param name="prefmaxlen">[in] Specifies the preferred maximum length of returned data, in 8-bit bytes. If you specify MAX_PREFERRED_LENGTH, the function allocates the amount of memory required for the data. If you specify another value in this parameter, it can restrict the number of bytes that the function returns. If the buffer size is insufficient to hold all entries, the function returns ERROR_MORE_DATA. For more information, see Network Management Function Buffers and Network Management Function Buffer Lengths.</param>
        ///<param name="entriesread"> [out] Pointer to a value that receives the count of elements actually enumerated.</param>
        ///<param name="totalentries">[out] Pointer to a value that receives the total number of entries that could have been enumerated from the current resume position. The total number of entries could be less than the number of entries returned, if the function is merging results from multiple sources.</param>
        ///<param name="resume_handle">[in, out] Pointer to a value that contains a resume handle which is used to continue an existing share search. The handle should be zero on the first call and left unchanged for subsequent calls. If resume_handle is NULL, then no resume handle is stored.</param>
        ///<returns>If the function succeeds, the return value is NERR_Success, this includes the case where no members exist on the local computer.
        ///This function will return ERROR_MORE_DATA if the requested length is insufficient. This is a warning that the data returned is truncated. Callers should regard this as a successful return code.
        ///If the function fails, the return value indicates the error that occurred. For a list of the error codes, see System Error Codes.
        /// </returns>
        [DllImport("netapi32", CharSet = CharSet.Unicode)]
        protected static extern int
        NetShareEnum(
            string lpServerName,
            int dwLevel,
            out IntPtr lpBuffer,
            int dwPrefMaxLen,
            out int entriesRead,
            out int totalEntries,
            ref int hResume);

        /// <summary>
        /// Win9x implementation of NetShareEnum
        /// </summary>
        [DllImport("svrapi", CharSet = CharSet.Ansi)]
        protected static extern int
        NetShareEnum(
            [MarshalAs(UnmanagedType.LPTStr)] string lpServerName,
            int dwLevel,
            IntPtr lpBuffer,
            ushort cbBuffer,
            out ushort entriesRead,
            out ushort totalEntries);

        [DllImport("netapi32")]
        protected static extern int NetApiBufferFree(IntPtr lpBuffer);

        /// <summary>
        /// Get a list of shares on the localhost.
        /// </summary>
        /// <returns>A Shares object will be returned, this may be empty if there an error rather than null.</returns>
        public Shares GetShares()
        {
            // "localhost" is passed as the server name, so the local machine is queried the same
            // way as a remote one.
            return GetShares("localhost");
        }


        /// <summary>
        /// Get a list of shares for a specified server. 
        /// </summary>
        /// <param name="server">The name of the server to connect and list shares. UNC name or 
        /// DNS name can be passed in this argument.</param>
        /// <returns>A Shares object will be returned, this may be empty if there is an error rather
        /// than null.</returns>
        public Shares GetShares(string server)
        {
            Shares shares = new Shares();
            // Level 2 is tried first because only it carries the share path.
            int dwInfoLevel = 2;

            int result;
            int entriesRead, totalEntries, hResume = 0;
            IntPtr buffer = IntPtr.Zero;
            try
            {
                // 0xFFFFFFFF reinterpreted as int is -1, which asks the API to allocate one buffer
                // big enough for all entries. One call therefore returns everything, and hResume
                // is not reused.
                result = NetShareEnum(server, dwInfoLevel, out buffer, unchecked((int)0xFFFFFFFF),
                    out entriesRead, out totalEntries, ref hResume);

                // Level 2 can be refused to callers without administrative rights. Level 1 needs
                // less and still gives name, type and remark.
                if (ERROR_ACCESS_DENIED == result)
                {
                    dwInfoLevel = 1;

                    result = NetShareEnum(server, dwInfoLevel, out buffer, unchecked((int)0xFFFFFFFF),
                        out entriesRead, out totalEntries, ref hResume);
                }

                // Any other result, or zero entries, leaves the returned list empty rather than
                // null.
                if (NO_ERROR == result && entriesRead > 0)
                {
                    Type type = (2 == dwInfoLevel
                    ? typeof(SHARE_INFO_2) : typeof(SHARE_INFO_1));

                    // Entries form a contiguous array of fixed-size structs whose strings point
                    // elsewhere in the same buffer, so each step advances by the struct size. In a
                    // 64-bit process SHARE_INFO_2 is 56 bytes, so the entry at current = 3 starts
                    // 168 bytes in.
                    int entrySize = Marshal.SizeOf(type);
                    long current = 0;

                    // Pointer arithmetic in a long works for both 32-bit and 64-bit pointers.
                    long bufptr = buffer.ToInt64();
                    // Shares are named after the server that was asked; "localhost" is this machine.
                    string machine = server == "localhost" ? System.Environment.MachineName : server.TrimStart('\\');

                    while (current < entriesRead)
                    {
                        IntPtr ptr = new IntPtr(bufptr);
                        // The struct type must match the level of the call that succeeded. Reading
                        // a level 1 buffer as SHARE_INFO_2 would run past each entry.
                        if (1 == dwInfoLevel)
                        {
                            SHARE_INFO_1 info1 = (SHARE_INFO_1)Marshal.PtrToStructure(ptr, type);
                            Share share = new Share();

                            share.Name = info1.NetName;
                            share.QualifiedName = machine + @"\" + share.Name;

                            share.Path = ""; // Not available at info level 1
                            share.ShareType = info1.ShareType;
                            share.Comment = info1.Remark;

                            shares.Add(share);
                        }
                        else
                        {
                            SHARE_INFO_2 info2 = (SHARE_INFO_2)Marshal.PtrToStructure(ptr, type);
                            Share share = new Share();

                            share.Name = info2.NetName;
                            share.QualifiedName = machine + @"\" + share.Name;
                            share.Path = info2.Path;
                            share.ShareType = info2.ShareType;
                            share.Comment = info2.Remark;

                            shares.Add(share);
                        }

                        ++current;
                        bufptr += entrySize;
                    }
                }
            }
            finally
            {
                // Clean-up buffer allocation.
                if (IntPtr.Zero != buffer)
                {
                    // The system allocates this buffer, and it must be released with
                    // NetApiBufferFree. Doing this in finally frees it even when marshalling
                    // throws.
                    NetApiBufferFree(buffer);
                }
            }

            return shares;

        }
    }
}
