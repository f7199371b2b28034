/*
 * Saves an object as text: storeObject serializes it, passes the text through
 * EncryptionHelper.Encrypt and writes the file; readObject does the reverse, Decrypt then
 * deserialize.
 */
using System;
using System.Linq;
using ElveRix.subscriptions;
using System.IO;
using BribeRo.datacontracts.subscriptions;
using com.quadaro.commons;
using System.Collections.Concurrent;

namespace ElveRix.utils
{
    public class PersistanceUtility
    {
        internal static void storeObject(object obj, string filename)
        {
            string s = EncryptionHelper.Encrypt(ReflectionHelper.SerializeObject(obj));
            System.IO.File.WriteAllText(filename, s);
        }

        internal static void readObject(ref object obj, string filename)
        {
            // Deserialization fills the caller's existing instance, so a null target is refused
            // before any file access.
            if (obj == null) throw new NullReferenceException("object to be read into it is null");
            if (File.Exists(filename))
            {
                ReflectionHelper.DeserializeObject(ref obj, EncryptionHelper.Decrypt(System.IO.File.ReadAllText(filename)));
            }
            else
            {
                // A missing file throws here, and obj is left as it was.
                throw new FileNotFoundException("Could not read object from file " + filename + ". File doesn't exist.");
            }
        }
    }
}
