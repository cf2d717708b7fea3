/*
 * Parses an LDAP-style filter string with an ANTLR-generated lexer and parser, then converts the
 * resulting syntax tree into the program's own filter tree of user and group leaves joined by and,
 * or and not nodes. Empty input yields null. Parse error nodes raise an exception, while
 * unsupported or incomplete nodes are dropped by returning null. An and/or node survives only when
 * at least two of its children convert.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace HttpCommander
{
    static class UserGroupFilterHelper
    {
        public static ITreeUserGroupFilterNode GetTree(string filter)
        {
            var ast = GetCommonTree(filter);
            if (ast == null)
                return null;
            return ConvertTree(ast);
        }

        private static Antlr.Runtime.Tree.CommonTree GetCommonTree(string filter)
        {
            if (string.IsNullOrEmpty(filter))
                return null;
            Antlr.Runtime.ANTLRStringStream input = new Antlr.Runtime.ANTLRStringStream(filter);
            var lexer = new HttpCommander.LDAPFilterLexer(input);
            Antlr.Runtime.CommonTokenStream tokenStream = new Antlr.Runtime.CommonTokenStream(lexer);
            HttpCommander.LDAPFilterParser parser = new HttpCommander.LDAPFilterParser(tokenStream);
            return parser.parse().Tree as Antlr.Runtime.Tree.CommonTree;
        }

        private static ITreeUserGroupFilterNode ConvertTree(Antlr.Runtime.Tree.CommonTree node)
        {
            // Error nodes are checked before the general null test below, so a syntax error throws
            // instead of silently giving null; the trapped exception, when present, is kept as the
            // inner exception.
            if (node != null && node is Antlr.Runtime.Tree.CommonErrorNode)
            {
                
                var errorNode = node as Antlr.Runtime.Tree.CommonErrorNode;
                if (errorNode.trappedException != null)
                    throw new Exception(errorNode.trappedException.Message + " " + errorNode.ToString(), errorNode.trappedException);
                else
                    throw new Exception(errorNode.ToString());
            }

            if (node == null || node.IsNil || node.Token == null || node is Antlr.Runtime.Tree.CommonErrorNode)
                return null;

            if (node.Text == "=")
            {
                if (node.Children == null || node.Children.Count < 2)
                    return null;
                var firstChild = node.Children[0] as Antlr.Runtime.Tree.CommonTree;
                var secondChild = node.Children[1] as Antlr.Runtime.Tree.CommonTree;
                if (firstChild == null || secondChild == null)
                    return null;
                bool isUser = false;
                // The attribute name must be "user" or "group", compared case-insensitively; any
                // other attribute makes the comparison node null.
                if (!(isUser = (string.Compare(firstChild.Text, "user", true) == 0)) && string.Compare(firstChild.Text, "group", true) != 0)
                    return null; //unsupported operation
                // Surrounding double quotes are stripped from the value, so "\"admins\"" becomes
                // admins; missing text gives an empty value.
                return new TreeUserGroupFilterLeaf() { Key = isUser ? TreeUserGroupFilterLeaf.AttributeName.User : TreeUserGroupFilterLeaf.AttributeName.Group, Value = secondChild.Text != null ? secondChild.Text.Trim('"') : "" };
            }
            else if (node.Text == "&" || node.Text == "|")
            {
                if (node.Children == null || node.Children.Count == 0) 
                    return null;
                var op = new TreeUserGroupFilterOp(node.Text == "&" ? TreeUserGroupFilterOp.BinaryOperator.And : TreeUserGroupFilterOp.BinaryOperator.Or);
                // Children that fail to convert are skipped rather than failing the whole node.
                foreach (Antlr.Runtime.Tree.ITree childNode in node.Children)
                {
                    var c = childNode as Antlr.Runtime.Tree.CommonTree;
                    if (c != null)
                    {
                        var convc = ConvertTree(c);
                        if (convc != null)
                            op.AddChild(convc);
                    }
                }
                // With fewer than two usable children the node is dropped: an & whose operands
                // convert to one leaf and one unsupported comparison returns null, not the leaf.
                if (op.Childs == null || op.Childs.Count <= 1)
                    return null;
                return op;
            }
            else if (node.Text == "!")
            {
                if (node.Children == null || node.Children.Count == 0) 
                    return null;
                // Only the first child is negated; any further children are ignored.
                var c = node.Children[0] as Antlr.Runtime.Tree.CommonTree;
                if (c == null)
                    return null;
                var convc = ConvertTree(c);
                if (convc == null)
                    return null;
                return new TreeUserGroupFilterNot(new List<ITreeUserGroupFilterNode>() { convc });
            }

            // Any other operator text is unsupported and yields null.
            return null;
        }
    }
}
