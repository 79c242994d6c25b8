/*
 * Immutable id, title and source flag for a video; ViewMain's mode decides visibility from isNico.
 */
namespace DcTalk
{
    internal class MovieInfo
    {
        internal readonly string id;
        internal readonly string title;
        internal readonly bool isNico;

        internal MovieInfo(string id, string title, bool isNico)
        {
            this.id = id;
            this.title = title;
            this.isNico = isNico;
        }
    }
}
