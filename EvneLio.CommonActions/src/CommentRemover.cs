using System.IO;

namespace EvneLio.CommonActions
{
    internal static class CommentRemover
    {
        /// <summary>
        /// CommentBegin means one '/' has been read but not yet written; BlockCommentEnd means a
        /// '*' was just seen inside a block comment.
        /// </summary>
        private enum ParseState
        {
            Default,
            InString,
            CommentBegin,
            InLineComment,
            InBlockComment,
            BlockCommentEnd,
        }

        public static string RemoveComments(string text)
        {
            var writer = new StringWriter();
            var reader = new StringReader(text);
            int t;
            var state = ParseState.Default;
            // Holds the quote that opened the current string, so a ' inside a "..." string does
            // not end it, and the other way round.
            int closingStringToken = '"';
            while ((t = reader.Read()) != -1)
            {
                var c = (char)t;
                switch (state)
                {
                    case ParseState.Default:
                        switch (c)
                        {
                            case '"':
                            case '\'':
                                state = ParseState.InString;
                                closingStringToken = c;
                                writer.Write(c);
                                break;
                            // The slash is not written here; CommentBegin writes it back if the
                            // next character does not start a comment.
                            case '/':
                                state = ParseState.CommentBegin;
                                break;
                            default:
                                writer.Write(c);
                                break;
                        }

                        break;
                    case ParseState.InString:
                        // A backslash and the character it escapes are written as they are, so an
                        // escaped quote does not end the string.
                        if (c == '\\' && reader.Peek() != -1)
                        {
                            writer.Write(c);
                            c = (char)reader.Read();
                        }
                        else if (c == closingStringToken)
                        {
                            state = ParseState.Default;
                        }

                        writer.Write(c);
                        break;
                    case ParseState.CommentBegin:
                        switch (c)
                        {
                            case '*':
                                state = ParseState.InBlockComment;
                                break;
                            case '/':
                                state = ParseState.InLineComment;
                                break;
                            // Not a comment, so the held slash is written together with this
                            // character. Example: in "a/b", reading 'b' writes "/b" and the
                            // division stays intact.
                            default:
                                state = ParseState.Default;
                                writer.Write('/');
                                writer.Write(c);
                                break;
                        }

                        break;
                    case ParseState.InLineComment:
                        // The line break that ends a line comment is kept so the line structure
                        // stays. With "\r\n" the '\r' ends the comment and the '\n' is then copied
                        // in Default state.
                        if (c == '\n' || c == '\r')
                        {
                            state = ParseState.Default;
                            writer.Write(c);
                        }

                        break;
                    // Nothing inside a block comment is written, line breaks included, so a block
                    // comment spanning several lines leaves no empty lines behind.
                    case ParseState.InBlockComment:
                        if (c == '*')
                        {
                            state = ParseState.BlockCommentEnd;
                        }

                        break;
                    case ParseState.BlockCommentEnd:
                        if (c == '/')
                        {
                            state = ParseState.Default;
                        }
                        else if (c != '*')
                        {
                            state = ParseState.InBlockComment;
                        }

                        break;
                }
            }

            return writer.ToString();
        }
    }
}
