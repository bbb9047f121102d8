// Stand-in for the Team Foundation Server's query engine: evaluates WIQL against the collection file's work items.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Microsoft.TeamFoundation.WorkItemTracking.Client
{
    /// <summary>
    /// SELECT fields FROM WorkItems [WHERE condition] [ORDER BY field]: conditions of = and &lt;&gt; on the core fields,
    /// joined by AND, OR, NOT and parentheses; values in single quotes, numbers or macros
    /// </summary>
    internal class Wiql
    {
        private static readonly Regex Token = new Regex(@"\G\s*('(?:[^']|'')*'|\[[^\]]*\]|<>|[=(),]|@?[\w.]+)");

        private readonly string text;
        private readonly IDictionary context;
        private readonly List<string> tokens;
        private int position;

        internal Wiql(string text, IDictionary context)
        {
            this.text = text;
            this.context = context;

            List<Match> matches = Token.Matches(text).Cast<Match>().ToList();

            if (matches.Sum(match => match.Length) != text.TrimEnd().Length)
            {
                throw Error();
            }

            this.tokens = matches.Select(match => match.Groups[1].Value).ToList();
        }

        internal List<WorkItem> Run(IEnumerable<WorkItem> workItems)
        {
            Expect("SELECT");

            while (!Accept("FROM"))
            {
                Next();
            }

            if (!Accept("WorkItem") && !Accept("WorkItems"))
            {
                throw Error();
            }

            IEnumerable<WorkItem> result = workItems;

            if (Accept("WHERE"))
            {
                result = result.Where(Or());
            }

            // Only one ORDER BY field is read, sorted ascending. A comma, ASC or DESC after it is
            // left over, so the token check below throws FormatException, where real WIQL accepts
            // several sort fields and a direction.
            if (Accept("ORDER"))
            {
                Expect("BY");
                CoreField field = Field(Next());
                result = result.OrderBy(wi => wi.Fields[field].Value);
            }

            if (this.position != this.tokens.Count)
            {
                throw Error();
            }

            return result.ToList();
        }

        private Func<WorkItem, bool> Or()
        {
            Func<WorkItem, bool> condition = And();

            while (Accept("OR"))
            {
                Func<WorkItem, bool> left = condition, right = And();
                condition = wi => left(wi) || right(wi);
            }

            return condition;
        }

        private Func<WorkItem, bool> And()
        {
            Func<WorkItem, bool> condition = Not();

            while (Accept("AND"))
            {
                Func<WorkItem, bool> left = condition, right = Not();
                condition = wi => left(wi) && right(wi);
            }

            return condition;
        }

        private Func<WorkItem, bool> Not()
        {
            if (Accept("NOT"))
            {
                Func<WorkItem, bool> operand = Not();
                return wi => !operand(wi);
            }

            if (Accept("("))
            {
                Func<WorkItem, bool> inner = Or();
                Expect(")");
                return inner;
            }

            CoreField field = Field(Next());
            bool equal = Accept("=");

            if (!equal && !Accept("<>"))
            {
                throw Error();
            }

            string value = Value(Next());
            return wi => Is(Convert.ToString(wi.Fields[field].Value), value) == equal;
        }

        private CoreField Field(string name)
        {
            name = name.Trim('[', ']');

            if (name.StartsWith("System.", StringComparison.OrdinalIgnoreCase))
            {
                name = name.Substring("System.".Length);
            }

            string known = Enum.GetNames(typeof(CoreField)).FirstOrDefault(field => Is(field, name));

            if (known == null)
            {
                throw new ArgumentException("Unknown field " + name + " in query: " + this.text);
            }

            return (CoreField)Enum.Parse(typeof(CoreField), known);
        }

        private string Value(string token)
        {
            if (token.StartsWith("'"))
            {
                return token.Substring(1, token.Length - 2).Replace("''", "'");
            }

            // @me gives the local login name from Environment.UserName, whereas a Team Foundation
            // Server resolves @Me to the signed-in user's identity on the server.
            if (Is(token, "@me"))
            {
                return Environment.UserName;
            }

            if (token.StartsWith("@"))
            {
                foreach (DictionaryEntry entry in this.context)
                {
                    if (Is("@" + entry.Key, token))
                    {
                        return Convert.ToString(entry.Value);
                    }
                }

                throw new ArgumentException("Unknown macro " + token + " in query: " + this.text);
            }

            if (token.All(char.IsDigit))
            {
                return token;
            }

            throw Error();
        }

        private string Next()
        {
            if (this.position == this.tokens.Count)
            {
                throw Error();
            }

            return this.tokens[this.position++];
        }

        private bool Accept(string keyword)
        {
            if (this.position < this.tokens.Count && Is(this.tokens[this.position], keyword))
            {
                this.position++;
                return true;
            }

            return false;
        }

        private void Expect(string keyword)
        {
            if (!Accept(keyword))
            {
                throw Error();
            }
        }

        private static bool Is(string first, string second)
        {
            return string.Equals(first, second, StringComparison.OrdinalIgnoreCase);
        }

        private FormatException Error()
        {
            return new FormatException("Cannot parse query: " + this.text);
        }
    }
}
