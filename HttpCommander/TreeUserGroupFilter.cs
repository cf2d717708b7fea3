/*
 * Evaluates a boolean filter tree against a user's domain, user name and group names. Operator
 * nodes combine their children's results with And or Or, a negation node inverts its first child,
 * and leaves match a wildcard pattern against the user name or against any of the group names.
 * Calc is called on the root and recurses through ITreeUserGroupFilterNode with the same arguments
 * down to the leaves. Each leaf compiles its pattern into a regular expression when Value is set,
 * so evaluation does no pattern parsing.
 */
using System;
using System.Text.RegularExpressions;
using System.Linq;
using System.Collections.Generic;

namespace HttpCommander
{
    /// <summary>
    /// Node in the Tree
    /// </summary>
    internal abstract class TreeUserGroupFilterNode : ITreeUserGroupFilterNode
    {
        /// <summary>
        /// Children shared by operator and negation nodes; passing a null list to the constructor
        /// keeps this empty default.
        /// </summary>
        protected List<ITreeUserGroupFilterNode> childs = new List<ITreeUserGroupFilterNode>();

        public List<ITreeUserGroupFilterNode> Childs
        {
            get { return childs; }
            protected set { childs = value; }
        }
        public TreeUserGroupFilterNode()
        {
        }
        public TreeUserGroupFilterNode(List<ITreeUserGroupFilterNode> childs)
        {
            if(childs != null)
                this.childs = childs;
        }
        /// <summary>
        /// Operator and negation nodes report false here, while leaves report true.
        /// </summary>
        public bool IsLeaf { get { return false; } }
        public abstract bool Calc(string domain, string userName, params string[] groupNames);
    }

    /// <summary>
    /// Логический оператор
    /// </summary>
    internal sealed class TreeUserGroupFilterOp : TreeUserGroupFilterNode
    {
        public enum BinaryOperator
        {
            And, Or
        }
        public BinaryOperator Op { get; set; }
        public TreeUserGroupFilterOp(BinaryOperator op, List<ITreeUserGroupFilterNode> childs)
            : base(childs)
        {
            Op = op;
        }
        public TreeUserGroupFilterOp(BinaryOperator op)
            : this(op, null)
        {
        }

        /// <summary>
        /// Добавление дочерний node
        /// </summary>
        public bool AddChild(ITreeUserGroupFilterNode node)
        {
            // Null nodes are refused with false, so the child list only gains real nodes through
            // this method.
            if (node != null)
            {
                if (childs == null)
                    childs = new List<ITreeUserGroupFilterNode>();
                childs.Add(node);
                return true;
            }

            return false;
        }
        
        /// <summary>
        /// Вычисление условий
        /// </summary>
        public override bool Calc(string domain, string userName, params string[] groupNames)
        {
            // A null or empty child list yields true. The child at index 0 seeds the result and
            // later children are combined into it; null children are skipped, and every child is
            // evaluated with no short-circuit. Example: And over true, false gives false; Or over
            // false, true gives true.
            if (childs == null)
                return true;

            bool result = true;
            for (int i = 0; i < childs.Count; i++)
            {
                ITreeUserGroupFilterNode leaf = childs[i];
                if (leaf == null)
                    continue;

                bool res = leaf.Calc(domain, userName, groupNames);

                switch (Op)
                {
                    case BinaryOperator.And:
                        {
                            if (i == 0)
                            {
                                result = res;
                            }
                            else
                            {
                                result &= res;
                            }
                        }
                        break;

                    case BinaryOperator.Or:
                        {
                            if (i == 0)
                            {
                                result = res;
                            }
                            else
                            {
                                result |= res;
                            }
                        }
                        break;
                }
            }
            return result;
        }
    }

    /// <summary>
    /// Leaf шаблонного сравнения
    /// </summary>

    internal sealed class TreeUserGroupFilterLeaf : ITreeUserGroupFilterNode
    {
        public enum AttributeName
        {
            User,
            Group,
        }
        public AttributeName Key { get; set; }
        /// <summary>
        /// Derived from the pattern: whether it carries a domain part through a backslash or @, and
        /// whether it uses the @ form.
        /// </summary>
        private bool isFullName, containsAt;

        private Regex valueRegex;
        private string _value;

        /// <summary>
        /// Шаблон для сравнения
        /// </summary>
        public string Value
        {
            get
            {
                return _value;
            }
            set
            {
                // Null is stored as an empty pattern, which compiles to a null regex, so such a
                // leaf never matches.
                _value = value == null ? "" : value;
                isFullName = IsFullName(_value);
                containsAt = _value.Contains("@");
                valueRegex = ConvertFileSearchPatternToRegex(_value);
            }
        }

        public bool IsLeaf { get { return true; } }
        public TreeUserGroupFilterLeaf()
        {
        }
        public TreeUserGroupFilterLeaf(AttributeName key, string value)
        {
            Key = key;
            Value = value;
        }
        /// <summary>
        /// Выполнение сранения
        /// </summary>
        public bool Calc(string domain, string userName, params string[] groupNames)
        {
            // For User the user name is matched; for Group the result is true if any group
            // matches, and a null or empty group list gives false.
            bool result = false;

            switch (Key)
            {
                case AttributeName.User:
                    result = MatchName(domain, userName);
                    break;

                case AttributeName.Group:
                    if (valueRegex != null && groupNames != null && groupNames.Length > 0)
                    {
                        foreach (string group in groupNames)
                        {
                            result |= MatchName(domain, group);
                        }
                    }
                    break;
            }

            return result;
        }

        private bool MatchName(string domain, string input)
        {
            if (input == null || valueRegex == null)
                return false;

            // A bare input is qualified with the domain only when the pattern itself is qualified:
            // "{1}\\{0}" builds domain\name and "{0}@{1}" builds name@domain. Example: pattern
            // "*@corp", user "bob", domain "corp" gives "bob@corp", which matches. A qualified
            // input is not stripped, so pattern "bob" does not match "corp\bob".
            if (isFullName && !IsFullName(input) && !String.IsNullOrEmpty(domain))
            {
                input = string.Format(containsAt ? "{0}@{1}" : "{1}\\{0}", input, domain);
            }

            return valueRegex.IsMatch(input);
        }

        private string ParseName(string name)
        {
            if (name.Contains("\\"))
            {
                return name.Split('\\')[1];
            }
            else
                if (name.Contains("@"))
                {
                    return name.Split('@')[0];
                }
            return name;
        }

        private bool IsFullName(string name)
        {
            if (name == null)
                return false;
            return name != null && (name.Contains('\\') || name.Contains('@'));
        }

        /// <summary>
        /// Turns a wildcard into an anchored, case-insensitive regex by escaping it and then
        /// mapping escaped * to .* and escaped ? to a single dot. Example: "adm?n*" becomes
        /// "^adm.n.*$" and matches "Administrators". An empty pattern gives null.
        /// </summary>
        private Regex ConvertFileSearchPatternToRegex(string searchPattern)
        {
            if (string.IsNullOrEmpty(searchPattern))
            {
                return null;
            }

            try
            {
                string pattern = Regex.Escape(searchPattern);
                pattern = pattern.Replace("\\*", ".*").Replace("\\?", ".");
                pattern = "^" + pattern + "$";
                return new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Операция отрицания
    /// </summary>
    internal sealed class TreeUserGroupFilterNot : TreeUserGroupFilterNode
    {
        public TreeUserGroupFilterNot()
        {
        }
        public TreeUserGroupFilterNot(List<ITreeUserGroupFilterNode> childs)
            : base(childs)
        {
        }
        /// <summary>
        /// Only the first child is evaluated and negated; a null or empty child list yields true.
        /// </summary>
        public override bool Calc(string domain, string userName, params string[] groupNames)
        {
            if (childs == null || childs.Count == 0)
                return true;

            return !childs.First().Calc(domain, userName, groupNames);
        }
    }
}
