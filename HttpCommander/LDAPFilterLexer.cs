// $ANTLR 3.5.0.1 LDAPFilter.g 2015-11-11 15:33:48

using Antlr.Runtime;

using System;

#pragma warning disable 168, 219
#pragma warning disable 162

namespace HttpCommander
{
	[System.CodeDom.Compiler.GeneratedCode("ANTLR", "3.5.0.1")]
	public class LDAPFilterLexer : Antlr.Runtime.Lexer {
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

		public LDAPFilterLexer()
		{
		}

		public LDAPFilterLexer(Antlr.Runtime.ICharStream input)
			: this(input, new Antlr.Runtime.RecognizerSharedState())
		{
		}

		public LDAPFilterLexer(Antlr.Runtime.ICharStream input, Antlr.Runtime.RecognizerSharedState state)
			: base(input, state)
		{
		}
		public override string GrammarFileName { get { return "LDAPFilter.g"; } }

		[Antlr.Runtime.GrammarRuleAttribute("T__7")]
		private void mT__7()
		{
			try
			{
				int _type = T__7;
				int _channel = Antlr.Runtime.TokenChannels.Default;
				// LDAPFilter.g:17:6: ( '!' )
				// LDAPFilter.g:17:8: '!'
				{
				Match('!'); 
				}

				state.type = _type;
				state.channel = _channel;
			}
			finally
			{
			}
		}
		// $ANTLR end "T__7"

		[Antlr.Runtime.GrammarRuleAttribute("T__8")]
		private void mT__8()
		{
			try
			{
				int _type = T__8;
				int _channel = Antlr.Runtime.TokenChannels.Default;
				// LDAPFilter.g:18:6: ( '&' )
				// LDAPFilter.g:18:8: '&'
				{
				Match('&'); 
				}

				state.type = _type;
				state.channel = _channel;
			}
			finally
			{
			}
		}
		// $ANTLR end "T__8"

		[Antlr.Runtime.GrammarRuleAttribute("T__9")]
		private void mT__9()
		{
			try
			{
				int _type = T__9;
				int _channel = Antlr.Runtime.TokenChannels.Default;
				// LDAPFilter.g:19:6: ( '(' )
				// LDAPFilter.g:19:8: '('
				{
				Match('('); 
				}

				state.type = _type;
				state.channel = _channel;
			}
			finally
			{
			}
		}
		// $ANTLR end "T__9"

		[Antlr.Runtime.GrammarRuleAttribute("T__10")]
		private void mT__10()
		{
			try
			{
				int _type = T__10;
				int _channel = Antlr.Runtime.TokenChannels.Default;
				// LDAPFilter.g:20:7: ( ')' )
				// LDAPFilter.g:20:9: ')'
				{
				Match(')'); 
				}

				state.type = _type;
				state.channel = _channel;
			}
			finally
			{
			}
		}
		// $ANTLR end "T__10"

		[Antlr.Runtime.GrammarRuleAttribute("T__11")]
		private void mT__11()
		{
			try
			{
				int _type = T__11;
				int _channel = Antlr.Runtime.TokenChannels.Default;
				// LDAPFilter.g:21:7: ( '=' )
				// LDAPFilter.g:21:9: '='
				{
				Match('='); 
				}

				state.type = _type;
				state.channel = _channel;
			}
			finally
			{
			}
		}
		// $ANTLR end "T__11"

		[Antlr.Runtime.GrammarRuleAttribute("T__12")]
		private void mT__12()
		{
			try
			{
				int _type = T__12;
				int _channel = Antlr.Runtime.TokenChannels.Default;
				// LDAPFilter.g:22:7: ( '|' )
				// LDAPFilter.g:22:9: '|'
				{
				Match('|'); 
				}

				state.type = _type;
				state.channel = _channel;
			}
			finally
			{
			}
		}
		// $ANTLR end "T__12"

		[Antlr.Runtime.GrammarRuleAttribute("UserGroup")]
		private void mUserGroup()
		{
			try
			{
				int _type = UserGroup;
				int _channel = Antlr.Runtime.TokenChannels.Default;
				// LDAPFilter.g:106:10: ( ( 'u' | 'U' ) ( 's' | 'S' ) ( 'e' | 'E' ) ( 'r' | 'R' ) | ( 'g' | 'G' ) ( 'r' | 'R' ) ( 'o' | 'O' ) ( 'u' | 'U' ) ( 'p' | 'P' ) )
				int alt1 = 2;
				int LA1_0 = input.LA(1);

				if ((LA1_0=='U'||LA1_0=='u'))
				{
					alt1 = 1;
				}
				else if ((LA1_0=='G'||LA1_0=='g'))
				{
					alt1 = 2;
				}
				else
				{
					NoViableAltException nvae_d1s0 =
						new NoViableAltException("", 1, 0, input);

					throw nvae_d1s0;
				}
				switch (alt1)
				{
				case 1:
					// LDAPFilter.g:106:12: ( 'u' | 'U' ) ( 's' | 'S' ) ( 'e' | 'E' ) ( 'r' | 'R' )
					{
					MatchEitherCase('u', 'U');
					MatchEitherCase('s', 'S');
					MatchEitherCase('e', 'E');
					MatchEitherCase('r', 'R');
					}
					break;
				case 2:
					// LDAPFilter.g:107:12: ( 'g' | 'G' ) ( 'r' | 'R' ) ( 'o' | 'O' ) ( 'u' | 'U' ) ( 'p' | 'P' )
					{
					MatchEitherCase('g', 'G');
					MatchEitherCase('r', 'R');
					MatchEitherCase('o', 'O');
					MatchEitherCase('u', 'U');
					MatchEitherCase('p', 'P');
					}
					break;

				}
				state.type = _type;
				state.channel = _channel;
			}
			finally
			{
			}
		}
		// $ANTLR end "UserGroup"

		private void MatchEitherCase(int lower, int upper)
		{
			if (input.LA(1) == lower || input.LA(1) == upper)
			{
				input.Consume();
				return;
			}
			throw new MismatchedSetException(null, input);
		}

		[Antlr.Runtime.GrammarRuleAttribute("String")]
		private void mString()
		{
			try
			{
				int _type = String;
				int _channel = Antlr.Runtime.TokenChannels.Default;
				// LDAPFilter.g:109:7: ( '\"' (~ ( '\\\"' ) )* '\\\"' )
				// LDAPFilter.g:109:9: '\"' (~ ( '\\\"' ) )* '\\\"'
				{
				Match('\"'); 
				// LDAPFilter.g:109:13: (~ ( '\\\"' ) )*
				for (;;) {
					int alt2 = 2;
					int LA2_0 = input.LA(1);

					if (((LA2_0>=' ' && LA2_0<='!')||(LA2_0>='#' && LA2_0<='\uFFFF')))
					{
						alt2 = 1;
					}

					if (alt2 != 1)
						break;

					input.Consume();
				}

				Match('\"'); 
				}

				state.type = _type;
				state.channel = _channel;
			}
			finally
			{
			}
		}
		// $ANTLR end "String"

		[Antlr.Runtime.GrammarRuleAttribute("WS")]
		private void mWS()
		{
			try
			{
				int _type = WS;
				int _channel = Antlr.Runtime.TokenChannels.Default;
				// LDAPFilter.g:111:4: ( ( ' ' | '\\t' | '\\r' | '\\n' )+ )
				// LDAPFilter.g:111:6: ( ' ' | '\\t' | '\\r' | '\\n' )+
				{
				int cnt3 = 0;
				for (;;) {
					int alt3 = 2;
					int LA3_0 = input.LA(1);

					if (((LA3_0>='\t' && LA3_0<='\n')||LA3_0=='\r'||LA3_0==' '))
					{
						alt3 = 1;
					}

					if (alt3 == 1)
					{
						input.Consume();
					}
					else
					{
						if (cnt3 >= 1)
							break;

						EarlyExitException eee = new EarlyExitException(3, input);
						throw eee;
					}
					cnt3++;
				}

				Skip();
				}

				state.type = _type;
				state.channel = _channel;
			}
			finally
			{
			}
		}
		// $ANTLR end "WS"

		public override void mTokens()
		{
			// LDAPFilter.g:1:8: ( T__7 | T__8 | T__9 | T__10 | T__11 | T__12 | UserGroup | String | WS )
			int alt4 = 9;
			switch (input.LA(1))
			{
			case '!':
				{
				alt4 = 1;
				}
				break;
			case '&':
				{
				alt4 = 2;
				}
				break;
			case '(':
				{
				alt4 = 3;
				}
				break;
			case ')':
				{
				alt4 = 4;
				}
				break;
			case '=':
				{
				alt4 = 5;
				}
				break;
			case '|':
				{
				alt4 = 6;
				}
				break;
			case 'G':
			case 'U':
			case 'g':
			case 'u':
				{
				alt4 = 7;
				}
				break;
			case '\"':
				{
				alt4 = 8;
				}
				break;
			case '\t':
			case '\n':
			case '\r':
			case ' ':
				{
				alt4 = 9;
				}
				break;

			default:
				NoViableAltException nvae_d4s0 =
					new NoViableAltException("", 4, 0, input);

				throw nvae_d4s0;
			}

			switch (alt4) {
				case 1:
					// LDAPFilter.g:1:10: T__7
					{
					mT__7(); 

					}
					break;
				case 2:
					// LDAPFilter.g:1:15: T__8
					{
					mT__8(); 

					}
					break;
				case 3:
					// LDAPFilter.g:1:20: T__9
					{
					mT__9(); 

					}
					break;
				case 4:
					// LDAPFilter.g:1:25: T__10
					{
					mT__10(); 

					}
					break;
				case 5:
					// LDAPFilter.g:1:31: T__11
					{
					mT__11(); 

					}
					break;
				case 6:
					// LDAPFilter.g:1:37: T__12
					{
					mT__12(); 

					}
					break;
				case 7:
					// LDAPFilter.g:1:43: UserGroup
					{
					mUserGroup(); 

					}
					break;
				case 8:
					// LDAPFilter.g:1:53: String
					{
					mString(); 

					}
					break;
				case 9:
					// LDAPFilter.g:1:60: WS
					{
					mWS(); 

					}
					break;

			}
		}


		protected override void InitDFAs()
		{
			base.InitDFAs();
		}

	}
}
