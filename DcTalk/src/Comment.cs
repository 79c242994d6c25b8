/*
 * Plain data for comments: Comment is the immutable form that is shown and spoken, while
 * CommentListTube and CommentNico mirror JSON shapes that UtilMovie converts into Comment.
 */
using System;

namespace DcTalk
{
    internal class Comment
    {
        internal readonly int movieTime;
        internal readonly string text;
        internal readonly DateTime time;

        internal Comment(int movieTime, string text, DateTime time)
        {
            this.movieTime = movieTime;
            this.text = text;
            this.time = time;
        }
    }

    public class CommentListTube
    {
        public String[][] list;
    }

    public class CommentNico
    {
        public String text;
        public int movieTime;
        public long time;
    }
}
