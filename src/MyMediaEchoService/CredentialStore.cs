namespace MyMediaEchoService
{
    using System.Security.Cryptography;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;

    /// <summary>
    /// Holds network-share credentials keyed by a single local drive letter, persisted to
    /// CredentialFile in UserSpecificDirectory. Passwords are stored RSA-encrypted with the key
    /// pair in the CredentialKeyContainer key container. The public half is also written to
    /// PublicKeyFile.
    /// </summary>
    public class CredentialStore
    {
        /// <summary>
        /// Public so callers can hold it across several calls. C# lock is reentrant on the same
        /// thread, so nested acquisition does not deadlock, as when SaveCredential calls
        /// RemoveCredential.
        /// </summary>
        public static object Lock = new Object();
        private static List<Credential> _Credentials = null;
        /// <summary>
        /// Returns the live cached list, not a copy. Enumerate or change it only while holding
        /// Lock.
        /// </summary>
        public static List<Credential> Credentials
        {
            get
            {
                lock (Lock)
                {
                    if (_Credentials == null)
                    {
                        //See if there's a file from which to load this info
                        string credentialFile = System.IO.Path.Combine(ConfigurationStatic.UserSpecificDirectory, ConfigurationStatic.CredentialFile);
                        if (System.IO.File.Exists(credentialFile))
                        {
                            _Credentials = MyMediaEchoService.PersistanceManager.DeSerializeObject<List<Credential>>(credentialFile);
                            // An unreadable file is overwritten with an empty list, so its
                            // previous entries are lost.
                            if (_Credentials == null)
                            {
                                Logger.Log("Cannot read credentials from file, resetting...", "Credentials");
                                _Credentials = new List<Credential>();
                                MyMediaEchoService.PersistanceManager.SerializeObject<List<Credential>>(_Credentials, credentialFile);
                            }
                            // Runs after _Credentials is assigned, so Migrate's own reads of
                            // Credentials get this list instead of loading again. Runs only when
                            // the file existed.
                            Migrate();
                        }
                        else
                        {
                            _Credentials = new List<Credential>();
                        }
                    }
                    return _Credentials;
                }
            }
        }

        /// <summary>
        /// The next read of Credentials reloads from disk and runs Migrate again.
        /// </summary>
        public static void ClearCache()
        {
            lock (Lock)
            {
                _Credentials = null;
            }
        }

        /// <summary>
        /// Gives each credential without a drive letter the highest letter, from Z downward, that
        /// is not an existing drive. C and lower letters are never assigned. Example: if Z: and Y:
        /// exist, the first unassigned credential gets X and the next search starts at W.
        /// </summary>
        public static void Migrate()
        {
            char drive = 'Z';
            DriveInfoPassive[] drives = MyMediaEchoService.DriveInfoPassive.GetDrives();
            foreach (Credential cred in Credentials)
            {
                if (cred.LocalDrive == null || cred.LocalDrive == "")
                {
                    //Need to allocate a drive
                    bool allocated = true;
                    while (allocated)
                    {
                        allocated = false;
                        foreach (DriveInfoPassive existingDrive in drives)
                        {
                            // Drive names have the form "X:\", hence the appended colon and
                            // backslash.
                            if (existingDrive.Name.ToUpper() == drive.ToString().ToUpper() + ":\\")
                            {
                                allocated = true;
                                break;
                            }
                        }
                        if (allocated)
                        {
                            //Back up a drive letter
                            drive--;
                        }
                    }
                    if (drive > 'C')
                    {
                        cred.LocalDrive = drive.ToString();
                        Logger.Log("Allocating managed path " + cred.URI + " to drive letter " + cred.LocalDrive + ":", "Migrate");
                        // The whole list is rewritten after each allocation.
                        MyMediaEchoService.PersistanceManager.SerializeObject<List<Credential>>(Credentials, System.IO.Path.Combine(ConfigurationStatic.UserSpecificDirectory, ConfigurationStatic.CredentialFile));
                        // The next credential starts below the letter just given out.
                        drive--;
                    }
                    else
                    {
                        Logger.Log("Cannot allocate path " + cred.URI + " to a path as no free drive letters", "Migrate");
                    }
                }
            }
        }

        /// <summary>
        /// Matches only when localPath equals the stored letter ignoring case, so "x" finds "X" but
        /// "X:" does not. Returns null when nothing matches.
        /// </summary>
        public static Credential GetCredential(string localPath)
        {
            lock (Lock)
            {
                foreach (Credential cred in Credentials)
                {
                    if (cred.LocalDrive.ToLower() == localPath.ToLower())
                    {
                        return cred;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Removes every credential with that drive letter and rewrites the file after each
        /// removal.
        /// </summary>
        public static void RemoveCredential(string localDrive)
        {
            lock (Lock)
            {
                // iterate backwards to allow removing at same time!
                for (int i = Credentials.Count - 1; i >= 0; i--)
                {
                    if (Credentials[i].LocalDrive.ToLower() == localDrive.ToLower())
                    {
                        Credentials.RemoveAt(i);
                        MyMediaEchoService.PersistanceManager.SerializeObject<List<Credential>>(Credentials, System.IO.Path.Combine(ConfigurationStatic.UserSpecificDirectory, ConfigurationStatic.CredentialFile));
                    }
                }
            }
        }

        private static bool _FirstRun = true;
        /// <summary>
        /// Loads or creates the container key pair. The public key file is rewritten only on the
        /// first call in each process, which keeps it in step with the container key.
        /// </summary>
        public static RSACryptoServiceProvider CreateKeyPair()
        {
            lock (Lock)
            {
                //First get a public and private key for this system
                RSACryptoServiceProvider RSA = GetKeyFromContainer(ConfigurationStatic.CredentialKeyContainer);
                string publicKeyFile = System.IO.Path.Combine(ConfigurationStatic.UserSpecificDirectory, ConfigurationStatic.PublicKeyFile);
                //Store the public key to file, rewriting it the first time we've been run
                if (_FirstRun)
                {
                    Logger.Log("Rewriting public key...", "CreateKeyPair");
                    using (System.IO.StreamWriter writer = new System.IO.StreamWriter(publicKeyFile))
                    {
                        string publicKeyXml = RSA.ToXmlString(false); // Export the public key and save it to file
                        writer.Write(publicKeyXml);
                        writer.Flush();
                        _FirstRun = false;
                    }
                }

                return RSA;
            }
        }

        private static UTF8Encoding _utf8 = new UTF8Encoding();
        /// <summary>
        /// Encryption only. Throws FileNotFoundException until CreateKeyPair has written the public
        /// key file at least once.
        /// </summary>
        public static RSACryptoServiceProvider CreateFromPublic()
        {
            // Read the public key from text file
            string publicKeyFile = System.IO.Path.Combine(ConfigurationStatic.UserSpecificDirectory, ConfigurationStatic.PublicKeyFile);

            if (!System.IO.File.Exists(publicKeyFile))
            {
                throw new System.IO.FileNotFoundException();
            }

            using (System.IO.StreamReader reader = new System.IO.StreamReader(publicKeyFile))
            {
                string publicKeyXml = reader.ReadToEnd();
                RSACryptoServiceProvider RSA = new RSACryptoServiceProvider();
                RSA.FromXmlString(publicKeyXml);
                return RSA;
            }
        }

        /// <summary>
        /// Replaces any credential for the same drive letter, so there is at most one per letter.
        /// Failures, including file write failures, are logged and not rethrown.
        /// </summary>
        public static void SaveCredential(string localDrive, string unc, string username, byte[] encryptedPassword)
        {
            try
            {
                Credential cred = new Credential();
                cred.LocalDrive = localDrive;
                cred.URI = unc;
                cred.Username = username;
                cred.EncryptedPassword = encryptedPassword;
                lock (Lock)
                {
                    CredentialStore.RemoveCredential(localDrive);
                    Credentials.Add(cred);
                    MyMediaEchoService.PersistanceManager.SerializeObject<List<Credential>>(Credentials, System.IO.Path.Combine(ConfigurationStatic.UserSpecificDirectory, ConfigurationStatic.CredentialFile));
                }
            }
            catch (Exception e)
            {
                Logger.Log("Error - " + e.ToString(), "SaveCredential");
            }
        }

        /// <summary>
        /// Uses OAEP padding, which the decrypt in GetPassword must match. A missing public key
        /// file throws, since CreateFromPublic is called outside the try. Failures after the BSTR
        /// is allocated are logged and return null.
        /// </summary>
        public static byte[] EncryptCredential(System.Security.SecureString password)
        {
            // Encrypt the password to byte array
            RSACryptoServiceProvider publicRSA = CreateFromPublic();
            // Convert your Secure String password to an array of Chars
            IntPtr unmanagedChars = IntPtr.Zero;
            unmanagedChars = System.Runtime.InteropServices.Marshal.SecureStringToBSTR(password);
            
            if (unmanagedChars == IntPtr.Zero)
            {
                throw new InvalidOperationException("Unable to allocatenecessary unmanaged resources.");
            }

            Char[] passwordChars = new Char[password.Length];
            try
            {
                for (var i = 0; i < password.Length; i++)
                {
                    // The BSTR holds UTF-16 code units of two bytes each, so unit i sits at byte
                    // offset i*2.
                    passwordChars[i] = (Char)System.Runtime.InteropServices.Marshal.ReadInt16(unmanagedChars, (i * 2));
                }
                // Convert that array of chars to a Byte Array
                byte[] passwordByteArray = _utf8.GetBytes(passwordChars);
                try
                {
                    // Encrypt the array of bytes using the public key
                    return publicRSA.Encrypt(passwordByteArray, true);
                }
                finally
                {
                    // Make sure to clear the Byte Array
                    System.Array.Clear(passwordByteArray, 0, passwordByteArray.Length);
                }
            }
            catch (Exception e)
            {
                Logger.Log("Error - " + e.ToString(), "EncryptCredential");
            }
            finally
            {
                // Zeroes the unmanaged copy before freeing it, whether encryption succeeded or
                // failed.
                System.Runtime.InteropServices.Marshal.ZeroFreeBSTR(unmanagedChars);
            }
            return null;
        }

        public static List<Credential> GetCredentials()
        {
            lock (Lock)
            {
                return CredentialStore.Credentials;
            }
        }

        /// <summary>
        /// Round trip from the file public key to the container private key. It throws if the
        /// public key file is missing or the two keys are not a pair. The decrypted text is not
        /// returned.
        /// </summary>
        public static void Test()
        {
            // You should store the keys somewhere safe, as this is all you need to decrypt the string.
            // Create an public encryption key for this example.  Note - in a "real" use you would only need the public key here
            RSACryptoServiceProvider RSAEncrypt = CredentialStore.CreateFromPublic(); //You probably did this already....


            // Convert your string into a byte array
            string messageString = "Hello";
            UTF8Encoding encoder = new UTF8Encoding();
            byte[] messageBytes = encoder.GetBytes(messageString);

            // Encrypt the array of bytes using the public key
            byte[] encryptedBytes = RSAEncrypt.Encrypt(messageBytes, true);

            // Create an Key pair - this put theprivate key in this container
            RSACryptoServiceProvider RSA = CredentialStore.CreateKeyPair();
            // Decrypt the array of bytes using the related private key'
            byte[] decryptedBytes = RSA.Decrypt(encryptedBytes, true);

            // Convert the array of decrypted bytes back to a string
            char[] decryptedCharacters = encoder.GetChars(decryptedBytes);

            // Confirm it all worked
            string decryptedMessageString = "";
            foreach (char character in decryptedCharacters)
            {
                decryptedMessageString += character;
            }
        }

        /// <summary>
        /// Decrypts with OAEP, matching EncryptCredential. Returns null when decryption fails, for
        /// instance after the container key has been replaced.
        /// </summary>
        public static System.Security.SecureString GetPassword(Credential cred)
        {
            RSACryptoServiceProvider RSA = CredentialStore.CreateKeyPair(); //Should already have this
            System.Security.SecureString ret = null;
            try
            {
                // Decrypt the array of bytes using the related private key'
                byte[] decryptedBytes = null;
                decryptedBytes = RSA.Decrypt(cred.EncryptedPassword, true);

                //Now wrap them into a secure string
                char[] decryptedCharacters = null;
                try
                {
                    decryptedCharacters = _utf8.GetChars(decryptedBytes);
                    ret = new System.Security.SecureString();
                    try
                    {
                        for (int i = 0; i < decryptedCharacters.Length; ++i)
                        {
                            ret.AppendChar(decryptedCharacters[i]);
                        }
                        return ret;
                    }
                    finally
                    {
                        // Runs before the caller receives ret, so the returned string is already
                        // read-only.
                        ret.MakeReadOnly();
                    }
                }
                finally
                {
                    if (decryptedCharacters != null)
                    {
                        System.Array.Clear(decryptedCharacters, 0, decryptedCharacters.Length);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Log("Error - " + e.ToString(), "GetPassword");
            }
            return null;
        }

        /// <summary>
        /// Uses PKCS#1 v1.5 padding (false), unlike the OAEP used for stored passwords. The sender
        /// must therefore encrypt with that padding and the published public key. Returns null on
        /// bad Base64 or a failed decrypt.
        /// </summary>
        public static string DecryptJSString(string encryptedBase64)
        {
            // You should store the keys somewhere safe, as this is all you need to decrypt the string.
            RSACryptoServiceProvider RSA = CredentialStore.CreateKeyPair(); //Should already have this
            try
            {
                // Decrypt the array of bytes using the related private key'
                byte[] decryptedBytes = null;

                decryptedBytes = RSA.Decrypt(Convert.FromBase64String(encryptedBase64), false);

                //Now build the plain string
                char[] decryptedCharacters = null;

                decryptedCharacters = _utf8.GetChars(decryptedBytes);
                string decryptedMessageString = "";
                for (int i = 0; i < decryptedCharacters.Length; ++i)
                {
                    decryptedMessageString += decryptedCharacters[i];
                }
                return decryptedMessageString;

            }
            catch (Exception e)
            {
                Logger.Log("Error - " + e.ToString(), "DecryptJSString");
            }
            return null;
        }

        /// <summary>
        /// Constructing with CspParameters loads the pair stored under that name, or generates and
        /// persists one if none exists.
        /// </summary>
        public static void GenKey_SaveInContainer(string ContainerName)
        {
            CspParameters cp = new CspParameters();
            cp.KeyContainerName = ContainerName;

            //Generate a key and save it into the container 
            RSACryptoServiceProvider RSA = new RSACryptoServiceProvider(cp);

            Console.WriteLine("Key added to container: \n  {0}", RSA.ToXmlString(false));
        }

        /// <summary>
        /// Same constructor behaviour: an existing pair is loaded, otherwise a new one is generated
        /// and persisted.
        /// </summary>
        public static RSACryptoServiceProvider GetKeyFromContainer(string ContainerName)
        {
            CspParameters cp = new CspParameters();
            // Specify the container name using the passed variable.
            cp.KeyContainerName = ContainerName;

            //Create a new instance of RSACryptoServiceProvider
            //to generate or load the key pair. 
            RSACryptoServiceProvider RSA = new RSACryptoServiceProvider(cp);

            //the key is automatically loaded into the RSA object 
            //if it already exists in the keycontainer
            Console.WriteLine("Key retrieved from container : \n {0}", RSA.ToXmlString(false));
            return RSA;
        }

        /// <summary>
        /// Writes the public key in PEM form, with Base64 lines of at most 64 characters between
        /// the BEGIN and END markers. Each nested DER element is built in its own stream first
        /// because its length must be written before its contents.
        /// </summary>
        public static string ExportPublicKey(System.Security.Cryptography.RSACryptoServiceProvider csp)
        {
            using (StringWriter outputStream = new StringWriter())
            {
                // Export public key
                System.Security.Cryptography.RSAParameters parameters = csp.ExportParameters(false);
                using (MemoryStream stream = new MemoryStream())
                {
                    BinaryWriter writer = new BinaryWriter(stream);
                    writer.Write((byte)0x30); // SEQUENCE
                    using (var innerStream = new MemoryStream())
                    {
                        BinaryWriter innerWriter = new BinaryWriter(innerStream);
                        innerWriter.Write((byte)0x30); // SEQUENCE
                        // 13 is the byte count of the two elements that follow: 1 tag + 1 length +
                        // 9 identifier bytes, then 1 tag + 1 zero length.
                        EncodeLength(innerWriter, 13);
                        innerWriter.Write((byte)0x06); // OBJECT IDENTIFIER
                        var rsaEncryptionOid = new byte[] { 0x2a, 0x86, 0x48, 0x86, 0xf7, 0x0d, 0x01, 0x01, 0x01 };
                        EncodeLength(innerWriter, rsaEncryptionOid.Length);
                        innerWriter.Write(rsaEncryptionOid);
                        innerWriter.Write((byte)0x05); // NULL
                        EncodeLength(innerWriter, 0);
                        innerWriter.Write((byte)0x03); // BIT STRING
                        using (var bitStringStream = new MemoryStream())
                        {
                            var bitStringWriter = new BinaryWriter(bitStringStream);
                            bitStringWriter.Write((byte)0x00); // # of unused bits
                            bitStringWriter.Write((byte)0x30); // SEQUENCE
                            using (var paramsStream = new MemoryStream())
                            {
                                var paramsWriter = new BinaryWriter(paramsStream);
                                EncodeIntegerBigEndian(paramsWriter, parameters.Modulus); // Modulus
                                EncodeIntegerBigEndian(paramsWriter, parameters.Exponent); // Exponent
                                var paramsLength = (int)paramsStream.Length;
                                EncodeLength(bitStringWriter, paramsLength);
                                // GetBuffer can return more bytes than were written, so each copy
                                // is bounded by the stream's Length.
                                bitStringWriter.Write(paramsStream.GetBuffer(), 0, paramsLength);
                            }
                            var bitStringLength = (int)bitStringStream.Length;
                            EncodeLength(innerWriter, bitStringLength);
                            innerWriter.Write(bitStringStream.GetBuffer(), 0, bitStringLength);
                        }
                        var length = (int)innerStream.Length;
                        EncodeLength(writer, length);
                        writer.Write(innerStream.GetBuffer(), 0, length);
                    }

                    char[] base64 = Convert.ToBase64String(stream.GetBuffer(), 0, (int)stream.Length).ToCharArray();
                    outputStream.WriteLine("-----BEGIN PUBLIC KEY-----");
                    // Output as Base64 with lines chopped at 64 characters
                    for (var i = 0; i < base64.Length; i += 64)
                    {
                        outputStream.WriteLine(base64, i, Math.Min(64, base64.Length - i));
                    }
                    outputStream.WriteLine("-----END PUBLIC KEY-----");
                }
                return outputStream.ToString();
            }
        }

        /// <summary>
        /// DER INTEGER: leading zero bytes are stripped, and an empty or all-zero value becomes a
        /// single 0 byte. A 0 byte is prepended when the top bit is set, so the value reads as
        /// positive. Example: a 256-byte modulus starting 0xC1 becomes 02 82 01 01 00 followed by
        /// its 256 bytes.
        /// </summary>
        private static void EncodeIntegerBigEndian(System.IO.BinaryWriter stream, byte[] value, bool forceUnsigned = true)
        {
            stream.Write((byte)0x02); // INTEGER
            int prefixZeros = 0;
            for (var i = 0; i < value.Length; i++)
            {
                if (value[i] != 0) break;
                prefixZeros++;
            }
            if (value.Length - prefixZeros == 0)
            {
                EncodeLength(stream, 1);
                stream.Write((byte)0);
            }
            else
            {
                if (forceUnsigned && value[prefixZeros] > 0x7f)
                {
                    // Add a prefix zero to force unsigned if the MSB is 1
                    EncodeLength(stream, value.Length - prefixZeros + 1);
                    stream.Write((byte)0);
                }
                else
                {
                    EncodeLength(stream, value.Length - prefixZeros);
                }
                for (var i = prefixZeros; i < value.Length; i++)
                {
                    stream.Write(value[i]);
                }
            }
        }

        /// <summary>
        /// DER length: values below 128 take one byte. Larger values take 0x80 plus the count of
        /// length bytes, then those bytes big-endian. Example: 127 stays 7F, 300 becomes 82 01 2C.
        /// </summary>
        private static void EncodeLength(System.IO.BinaryWriter stream, int length)
        {
            if (length < 0) throw new ArgumentOutOfRangeException("length", "Length must be non-negative");
            if (length < 0x80)
            {
                // Short form
                stream.Write((byte)length);
            }
            else
            {
                // Long form
                var temp = length;
                var bytesRequired = 0;
                while (temp > 0)
                {
                    temp >>= 8;
                    bytesRequired++;
                }
                stream.Write((byte)(bytesRequired | 0x80));
                for (var i = bytesRequired - 1; i >= 0; i--)
                {
                    stream.Write((byte)(length >> (8 * i) & 0xff));
                }
            }
        }

        /// <summary>
        /// Setting PersistKeyInCsp to false before Clear removes the pair from the container. The
        /// next GetKeyFromContainer creates a new pair, so passwords encrypted under the old public
        /// key can no longer be decrypted.
        /// </summary>
        public static void DeleteKeyFromContainer(string ContainerName)
        {

            CspParameters cp = new CspParameters();


            // Specify the container name using the passed variable.
            cp.KeyContainerName = ContainerName;

            //Create a new instance of RSACryptoServiceProvider
            //to access the RSA key container.
            RSACryptoServiceProvider RSA = new RSACryptoServiceProvider(cp);

            RSA.PersistKeyInCsp = false;

            //Call Clear to release resources and delete the key from the container. 
            RSA.Clear();

            Console.WriteLine("Key deleted.");
        }
    }
}
