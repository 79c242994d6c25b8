/*
 * Holds the listen and speech-server addresses; the constructor publishes itself as INSTANCE,
 * which ViewMain and UtilByouyomi read, so one must be built first.
 */
using Ixririo.Lib;

namespace DcTalk
{
    public class DcTalkConfig
    {

        #region static

        internal static DcTalkConfig INSTANCE;

        public string mainAddr = "localhost";

        public int mainPort = 19248;

        public string bouyomiAddr = "localhost";

        public int bouyomiPort = 50001;

        #endregion static

        public DcTalkConfig()
        {
            INSTANCE = this;
        }
    }
}
