/*
 * Makes sure the application's registry keys exist under ConfigurationStatic.RegistryBase, first a
 * parent key and then a child key beneath it. Any error is logged and swallowed, so the caller
 * carries on whether or not the keys were created.
 */
using System;


namespace MyMediaEchoService
{
    public static class RegistryUtils
    {

        public static void CreateAppRegistryKeys()
        {
            Logger.Log("Creating application registry keys...");

            try
            {
                var key = ConfigurationStatic.RegistryBase.OpenSubKey("SOFTWARE\\weldelin", false);
                // A null from the read-only OpenSubKey means the key is absent. A newly created
                // key is disposed at once because only its existence matters.
                if (key == null)
                {
                    // Doesn't exist; create it
                    using (key = ConfigurationStatic.RegistryBase.CreateSubKey("SOFTWARE\\weldelin"))
                    {
                    }
                }
                else
                {
                    // Exists; close it
                    key.Close();
                }

                // The child key is handled after the parent in the same way: opened read-only to
                // test whether it exists and created only when missing.
                key = ConfigurationStatic.RegistryBase.OpenSubKey("SOFTWARE\\weldelin\\MyMediaForAlexa", false);
                if (key == null)
                {
                    // Doesn't exist; create it
                    using (key = ConfigurationStatic.RegistryBase.CreateSubKey("SOFTWARE\\weldelin\\MyMediaForAlexa"))
                    {
                    }
                }
                else
                {
                    // Exists; close it
                    key.Close();
                }
            }
            catch (Exception ex)
            {
                Logger.Log("Error: " + ex.ToString());
            }

            Logger.Log("Finished creating application registry keys...");

        }

    }
}
