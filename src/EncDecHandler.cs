using System;
using System.IO;
using KeysLib.KeysHandling;

namespace CyreZo.EncDecHandling
{
    /// <summary>
    /// Holds the one key collection that the process shares; it is opened from a folder and
    /// released by Close, so that a later Open loads it again.
    /// </summary>
    public class EncDecHandler
    {
        #region Constants
        private const string STR_COLLECTION_FILE = "LogKeys.txt";
        #endregion

        #region Global vars
        private static readonly EncDecHandler m_objInstance = new EncDecHandler();
        private KeysHandler m_objHandler;
        #endregion

        #region Initializing
        private EncDecHandler()
        {
            m_objHandler = null;
        }
        #endregion

        #region Properties
        public static EncDecHandler Instance
        {
            get { return m_objInstance; }
        }
        public bool IsOpen
        {
            get { return m_objHandler != null; }
        }
        public KeysHandler Handler
        {
            get { return m_objHandler; }
        }
        #endregion

        #region Collection handling
        /// <summary>
        /// Loads the key collection file held in the given folder.
        /// </summary>
        public void Open(string strFolder)
        {
            m_objHandler = new KeysHandler(Path.Combine(strFolder, STR_COLLECTION_FILE));
        }
        public void Close()
        {
            m_objHandler = null;
        }
        #endregion
    }
}
