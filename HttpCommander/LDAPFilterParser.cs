// $ANTLR 3.5.0.1 LDAPFilter.g 2015-11-11 15:33:48

using Antlr.Runtime;
using Antlr.Runtime.Tree;


using System;

#pragma warning disable 168, 219
#pragma warning disable 162

namespace HttpCommander
{
	[System.CodeDom.Compiler.GeneratedCode("ANTLR", "3.5.0.1")]
	public class LDAPFilterParser : Antlr.Runtime.Parser
	{
		internal static readonly string[] tokenNames = new string[] {
			"<invalid>", "<EOR>", "<DOWN>", "<UP>", "String", "UserGroup", "WS", "'!'",
			"'&'", "'('", "')'", "'='", "'|'"
		};
		public const int EOF=-1;
		public const int String=4;
		public const int UserGroup=5;
		public const int WS=6;
		public const int T__7=7;
		public const int T__8=8;
		public const int T__9=9;
		public const int T__10=10;
		public const int T__11=11;
		public const int T__12=12;

		public LDAPFilterParser(Antlr.Runtime.ITokenStream input)
			: this(input, new Antlr.Runtime.RecognizerSharedState())
		{
		}

		public LDAPFilterParser(Antlr.Runtime.ITokenStream input, Antlr.Runtime.RecognizerSharedState state)
			: base(input, state)
		{
			ITreeAdaptor treeAdaptor = null;
			TreeAdaptor = treeAdaptor ?? new CommonTreeAdaptor();
		}

		private ITreeAdaptor adaptor;

		public ITreeAdaptor TreeAdaptor
		{
			get { return this.adaptor; }
			set {
			    this.adaptor = value;
			}
		}

	    public override string[] TokenNames {
			get { return LDAPFilterParser.tokenNames; }
	    }

	    public override string GrammarFileName {
			get { return "LDAPFilter.g"; }
	    }

		// $ANTLR start "parse"
		// LDAPFilter.g:21:1: parse : ( atom | expression ) EOF ;
		[Antlr.Runtime.GrammarRuleAttribute("parse")]
		public Antlr.Runtime.AstParserRuleReturnScope<object, Antlr.Runtime.IToken> parse()
		{
			Antlr.Runtime.AstParserRuleReturnScope<object, Antlr.Runtime.IToken> retval = new Antlr.Runtime.AstParserRuleReturnScope<object, Antlr.Runtime.IToken>();
			retval.Start = input.LT(1);
			object root_0 = null;

			Antlr.Runtime.AstParserRuleReturnScope<object, Antlr.Runtime.IToken> atom1 = null;
			Antlr.Runtime.AstParserRuleReturnScope<object, Antlr.Runtime.IToken> expression2 = null;

			try
			{
				root_0 = (object)adaptor.Nil();

				// LDAPFilter.g:22:3: ( atom | expression )
				int alt1 = 2;
				int LA1_0 = input.LA(1);

				if (LA1_0 == T__9)
				{
					int LA1_1 = input.LA(2);

					if (LA1_1 == UserGroup)
					{
						alt1 = 1;
					}
					else if ((LA1_1 >= T__7 && LA1_1 <= T__8) || LA1_1 == T__12)
					{
						alt1 = 2;
					}
					else
					{
						NoViableAltException nvae_d1s1 =
							new NoViableAltException("", 1, 1, input, 2);
						throw nvae_d1s1;
					}
				}
				else
				{
					NoViableAltException nvae_d1s0 =
						new NoViableAltException("", 1, 0, input, 1);
					throw nvae_d1s0;
				}

				switch (alt1)
				{
				case 1:
					// LDAPFilter.g:22:5: atom
					{
					PushFollow(Follow._atom_in_parse51);
					atom1 = atom();
					PopFollow();

					adaptor.AddChild(root_0, atom1.Tree);
					}
					break;
				case 2:
					// LDAPFilter.g:23:5: expression
					{
					PushFollow(Follow._expression_in_parse55);
					expression2 = expression();
					PopFollow();

					adaptor.AddChild(root_0, expression2.Tree);
					}
					break;

				}

				Match(input, EOF, Follow._EOF_in_parse58);

				retval.Stop = input.LT(-1);

				retval.Tree = (object)adaptor.RulePostProcessing(root_0);
				adaptor.SetTokenBoundaries(retval.Tree, retval.Start, retval.Stop);
			}
			catch (RecognitionException re)
			{
				ReportError(re);
				Recover(input,re);
				retval.Tree = (object)adaptor.ErrorNode(input, retval.Start, input.LT(-1), re);
			}

			return retval;
		}
		// $ANTLR end "parse"

		// $ANTLR start "expression"
		// LDAPFilter.g:30:2: expression : '(' ( '|' | '!' | '&' ) ( atom | expression )* ')' ;
		[Antlr.Runtime.GrammarRuleAttribute("expression")]
		private Antlr.Runtime.AstParserRuleReturnScope<object, Antlr.Runtime.IToken> expression()
		{   
			Antlr.Runtime.AstParserRuleReturnScope<object, Antlr.Runtime.IToken> retval = new Antlr.Runtime.AstParserRuleReturnScope<object, Antlr.Runtime.IToken>();
			retval.Start = input.LT(1);
			object root_0 = null;

			Antlr.Runtime.IToken set5 = null;
			Antlr.Runtime.AstParserRuleReturnScope<object, Antlr.Runtime.IToken> atom6 = null;
			Antlr.Runtime.AstParserRuleReturnScope<object, Antlr.Runtime.IToken> expression7 = null;

			try
			{
				root_0 = (object)adaptor.Nil();

				Match(input, T__9, Follow._9_in_expression70);

				// LDAPFilter.g:31:8: ( '|' | '!' | '&' )
				set5 = (Antlr.Runtime.IToken)input.LT(1);
				set5 = (Antlr.Runtime.IToken)input.LT(1);
				if ((input.LA(1) >= T__7 && input.LA(1) <= T__8) || input.LA(1) == T__12)
				{
					input.Consume();
					root_0 = (object)adaptor.BecomeRoot((object)adaptor.Create(set5), root_0);
					state.errorRecovery = false;
				}
				else
				{
					MismatchedSetException mse = new MismatchedSetException(null,input);
					throw mse;
				}

				// LDAPFilter.g:31:30: ( atom | expression )*
				for (;;)
				{
					int alt3 = 3;
					int LA3_0 = input.LA(1);

					if (LA3_0 == T__9)
					{
						int LA3_1 = input.LA(2);

						if (LA3_1 == UserGroup)
						{
							alt3 = 1;
						}
						else if ((LA3_1 >= T__7 && LA3_1 <= T__8) || LA3_1 == T__12)
						{
							alt3 = 2;
						}
					}

					if (alt3 == 1)
					{
						// LDAPFilter.g:31:32: atom
						PushFollow(Follow._atom_in_expression87);
						atom6 = atom();
						PopFollow();

						adaptor.AddChild(root_0, atom6.Tree);
					}
					else if (alt3 == 2)
					{
						// LDAPFilter.g:31:37: expression
						PushFollow(Follow._expression_in_expression91);
						expression7 = expression();
						PopFollow();

						adaptor.AddChild(root_0, expression7.Tree);
					}
					else
					{
						break;
					}
				}

				Match(input, T__10, Follow._10_in_expression95);

				retval.Stop = input.LT(-1);

				retval.Tree = (object)adaptor.RulePostProcessing(root_0);
				adaptor.SetTokenBoundaries(retval.Tree, retval.Start, retval.Stop);
			}
			catch (RecognitionException re)
			{
				ReportError(re);
				Recover(input,re);
				retval.Tree = (object)adaptor.ErrorNode(input, retval.Start, input.LT(-1), re);
			}

			return retval;
		}
		// $ANTLR end "expression"

		// $ANTLR start "atom"
		// LDAPFilter.g:38:2: atom : '(' UserGroup '=' String ')' ;
		[Antlr.Runtime.GrammarRuleAttribute("atom")]
		private Antlr.Runtime.AstParserRuleReturnScope<object, Antlr.Runtime.IToken> atom()
		{   
			Antlr.Runtime.AstParserRuleReturnScope<object, Antlr.Runtime.IToken> retval = new Antlr.Runtime.AstParserRuleReturnScope<object, Antlr.Runtime.IToken>();
			retval.Start = input.LT(1);
			object root_0 = null;

			Antlr.Runtime.IToken UserGroup9 = null;
			Antlr.Runtime.IToken char_literal10 = null;
			Antlr.Runtime.IToken String11 = null;

			object UserGroup9_tree=null;
			object char_literal10_tree=null;
			object String11_tree=null;

			try
			{
				// LDAPFilter.g:39:4: '(' UserGroup '=' String ')'
				{
				root_0 = (object)adaptor.Nil();

				Match(input,T__9,Follow._9_in_atom107); 
				UserGroup9=(Antlr.Runtime.IToken)Match(input,UserGroup,Follow._UserGroup_in_atom110); 
				UserGroup9_tree = (object)adaptor.Create(UserGroup9);
				adaptor.AddChild(root_0, UserGroup9_tree);

				char_literal10=(Antlr.Runtime.IToken)Match(input,T__11,Follow._11_in_atom112); 
				char_literal10_tree = (object)adaptor.Create(char_literal10);
				root_0 = (object)adaptor.BecomeRoot(char_literal10_tree, root_0);

				String11=(Antlr.Runtime.IToken)Match(input,String,Follow._String_in_atom115); 
				String11_tree = (object)adaptor.Create(String11);
				adaptor.AddChild(root_0, String11_tree);

				Match(input,T__10,Follow._10_in_atom117); 
				}

				retval.Stop = input.LT(-1);

				retval.Tree = (object)adaptor.RulePostProcessing(root_0);
				adaptor.SetTokenBoundaries(retval.Tree, retval.Start, retval.Stop);
			}
			catch (RecognitionException re)
			{
				ReportError(re);
				Recover(input,re);
				retval.Tree = (object)adaptor.ErrorNode(input, retval.Start, input.LT(-1), re);
			}

			return retval;
		}
		// $ANTLR end "atom"

		private static class Follow {
			public static readonly Antlr.Runtime.BitSet _atom_in_parse51 = new Antlr.Runtime.BitSet(new ulong[]{0x0000000000000000UL});
			public static readonly Antlr.Runtime.BitSet _expression_in_parse55 = new Antlr.Runtime.BitSet(new ulong[]{0x0000000000000000UL});
			public static readonly Antlr.Runtime.BitSet _EOF_in_parse58 = new Antlr.Runtime.BitSet(new ulong[]{0x0000000000000002UL});
			public static readonly Antlr.Runtime.BitSet _9_in_expression70 = new Antlr.Runtime.BitSet(new ulong[]{0x0000000000001180UL});
			public static readonly Antlr.Runtime.BitSet _set_in_expression73 = new Antlr.Runtime.BitSet(new ulong[]{0x0000000000000600UL});
			public static readonly Antlr.Runtime.BitSet _atom_in_expression87 = new Antlr.Runtime.BitSet(new ulong[]{0x0000000000000600UL});
			public static readonly Antlr.Runtime.BitSet _expression_in_expression91 = new Antlr.Runtime.BitSet(new ulong[]{0x0000000000000600UL});
			public static readonly Antlr.Runtime.BitSet _10_in_expression95 = new Antlr.Runtime.BitSet(new ulong[]{0x0000000000000002UL});
			public static readonly Antlr.Runtime.BitSet _9_in_atom107 = new Antlr.Runtime.BitSet(new ulong[]{0x0000000000000020UL});
			public static readonly Antlr.Runtime.BitSet _UserGroup_in_atom110 = new Antlr.Runtime.BitSet(new ulong[]{0x0000000000000800UL});
			public static readonly Antlr.Runtime.BitSet _11_in_atom112 = new Antlr.Runtime.BitSet(new ulong[]{0x0000000000000010UL});
			public static readonly Antlr.Runtime.BitSet _String_in_atom115 = new Antlr.Runtime.BitSet(new ulong[]{0x0000000000000400UL});
			public static readonly Antlr.Runtime.BitSet _10_in_atom117 = new Antlr.Runtime.BitSet(new ulong[]{0x0000000000000002UL});
		}
	}
}
