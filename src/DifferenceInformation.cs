/*
 * Builds a tree of named difference nodes, each holding its own error and warning messages plus
 * child nodes. HasWarnings and HasErrors search the whole subtree, and ToString(int) uses them to
 * render an indented text report that leaves out any node whose subtree has no messages. Merge
 * folds one node's lists into another.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CrmToOnlineExecutable
{
    public class DifferenceInformation
    {
        public string Name;

        private readonly List<string> _errors = new List<string>();
        private readonly List<string> _warnings = new List<string>();
        /// <summary>
        /// Child nodes are rendered one tab level deeper than their parent by ToString(int).
        /// </summary>
        private readonly List<DifferenceInformation> _children = new List<DifferenceInformation>();

        public DifferenceInformation(string name)
        {
            Name = name;
        }

        public void AddWarning(string s)
        {
            _warnings.Add(s);
        }

        public void AddError(string s)
        {
            _errors.Add(s);
        }

        public void AddChild(DifferenceInformation d)
        {
            _children.Add(d);
        }

        public bool HasWarnings()
        {
            // Recursive: true if this node or any descendant has a warning. Each call walks the
            // subtree, and ToString calls it again at every level.
            return _warnings.Any() || _children.Any(c => c.HasWarnings());
        }

        public bool HasErrors()
        {
            return _errors.Any() || _children.Any(c => c.HasErrors());
        }

        public override string ToString()
        {
            return ToString(0);
        }

        public string ToString(int tab)
        {
            // Returning an empty string here is what lets the parent drop silent children in its
            // filter below.
            if (!HasWarnings() && !HasErrors())
            {
                return string.Empty;
            }

            // With tab 2, the name and every message line start with two tab characters. Errors
            // are written before warnings.
            string spacing = new string('\t', tab);
            StringBuilder builder = new StringBuilder(string.Format("{0}{1}:{2}", spacing, Name, Environment.NewLine));
            _errors.ForEach(s => builder.AppendLine(string.Format("{0}[Error] {1}", spacing, s)));
            _warnings.ForEach(s => builder.AppendLine(string.Format("{0}[Warning] {1}", spacing, s)));
            // Every non-empty node string ends with a newline, so children are appended with no
            // extra separator.
            _children.Select(c => c.ToString(tab + 1)).Where(s => s != string.Empty).ToList()
                .ForEach(s => builder.Append(s));

            return builder.ToString();
        }

        /// <summary>
        /// Mutates and returns a, keeping a's Name. b's items are appended to a's lists, so b's
        /// child nodes end up in both trees, and b itself is left unchanged.
        /// </summary>
        public static DifferenceInformation Merge(DifferenceInformation a, DifferenceInformation b)
        {
            a._errors.AddRange(b._errors);
            a._warnings.AddRange(b._warnings);
            a._children.AddRange(b._children);
            return a;
        }
    }
}
