/*
 * Static helpers over a list of command-line tokens. GetValue reads a flag=value token, Remove
 * strips a flag together with its detached value, and ToString joins the tokens back into one
 * quoted command line.
 */
using System.Collections.Generic;
using System.Linq;

namespace CommunityInstaller
{
    public class Args
    {
        public static string GetValue(IList<string> args, string flagName)
        {
            // Matches the first token that begins with flagName and takes only the text after the
            // first '=', so --a=b=c yields b=c, with surrounding quotes trimmed.
            var a = args?.FirstOrDefault(e => e.StartsWith(flagName));
            if (a == null || !a.Contains("="))
                return null;

            return a.Split(new[] { '=' }, 2)[1].Trim('"');
        }

        public static IList<string> Remove(IList<string> args, string arg)
        {
            if (args == null)
                return null;

            var result = new List<string>();
            var wasKeyValue = false;
            foreach (var a in args)
            {
                if (a.StartsWith(arg))
                {
                    // A bare flag without '=' marks the next non-dash token as its value, so that
                    // token is dropped too; for example, removing --log from [--log, path, -x]
                    // leaves [-x].
                    wasKeyValue = !a.Contains("=");
                }
                else if (a.StartsWith("-"))
                {
                    result.Add(a);
                    wasKeyValue = false;
                }
                else
                {
                    if (!wasKeyValue)
                    {
                        result.Add(a);
                    }

                    wasKeyValue = false;
                }
            }

            return result;
        }

        public static string ToString(IList<string> args)
        {
            if (args == null)
                return null;

            // Empty tokens are skipped, and the rest are joined with single spaces.
            return string.Join(" ", args?.Where(a => !string.IsNullOrEmpty(a)).Select(a => Quote(a)));
        }

        private static string Quote(string arg)
        {
            // A key=value token keeps the key bare and quotes the value, dash flags stay as they
            // are, and other tokens are quoted; Requote trims existing quotes and spaces first so
            // quoting is not doubled.
            var s = arg.Split(new[] { '=' }, 2);
            if (s.Length == 2)
                return s[0] + "=" + Requote(s[1]);

            if (arg.StartsWith("-"))
                return arg;

            return Requote(arg);
        }

        private static string Requote(string arg)
        {
            return "\"" + arg.Trim('"', ' ') + "\"";
        }
    }
}
