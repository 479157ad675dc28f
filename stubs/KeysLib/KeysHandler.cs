// Stand-in for the KeysLib key library, which no package registry serves: a small working
// replacement written from BugsHandler's and EncDecHandler's calls only. It loads a key collection
// file of "Name=Base64 key" lines and encrypts text with AES.
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace KeysLib.KeysHandling
{
    /// <summary>
    /// One key of a collection.
    /// </summary>
    public class KeyProperties
    {
        #region Global vars
        private readonly byte[] m_bytKey;
        #endregion

        #region Initializing
        public KeyProperties(byte[] bytKey)
        {
            m_bytKey = bytKey;
        }
        #endregion

        #region Properties
        public byte[] Key
        {
            get { return m_bytKey; }
        }
        #endregion
    }

    /// <summary>
    /// A key collection loaded from a file; Keys throws KeyNotFoundException for a name that isn't there.
    /// </summary>
    public class KeysHandler
    {
        #region Global vars
        private readonly Dictionary<string, KeyProperties> m_objKeys;
        #endregion

        #region Initializing
        /// <summary>
        /// Reads one "Name=Base64 key" a line; blank lines are passed over.
        /// </summary>
        public KeysHandler(string strFilePath)
        {
            m_objKeys = new Dictionary<string, KeyProperties>();
            foreach (string strLine in File.ReadAllLines(strFilePath))
            {
                int intPos = strLine.IndexOf('=');
                if (intPos > 0)
                    m_objKeys[strLine.Substring(0, intPos).Trim()] = new KeyProperties(Convert.FromBase64String(strLine.Substring(intPos + 1).Trim()));
            }
        }
        #endregion

        #region Properties
        public IReadOnlyDictionary<string, KeyProperties> Keys
        {
            get { return m_objKeys; }
        }
        #endregion

        #region Encryption
        /// <summary>
        /// Encrypts the text with AES under a fresh IV and returns Base64 of IV and cipher text,
        /// which holds no "_".
        /// </summary>
        public string Encrypt(KeyProperties objKey, string strText, Encoding objEncoding)
        {
            using (Aes objAes = Aes.Create())
            {
                objAes.Key = objKey.Key;
                objAes.GenerateIV();
                byte[] bytIV = objAes.IV;
                byte[] bytCipher = objAes.EncryptCbc(objEncoding.GetBytes(strText), bytIV);
                byte[] bytResult = new byte[bytIV.Length + bytCipher.Length];
                bytIV.CopyTo(bytResult, 0);
                bytCipher.CopyTo(bytResult, bytIV.Length);
                return Convert.ToBase64String(bytResult);
            }
        }
        #endregion
    }
}
