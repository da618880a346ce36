/*
 * Describes one command-line option: its short letter, long name, optional alias arrays, help text
 * and argument hint, plus two parse results (whether it was seen and the value collected for it)
 * that a parser fills in. The four constructors differ only in whether aliases and a word count
 * are supplied; omitted aliases become null and an omitted count becomes zero. The three print
 * methods render help at increasing detail, and the Catches methods decide whether one word, with
 * its dashes already removed, names this option by its main name or an alias.
 */
using System;
using System.Linq;

namespace CommandLineParser
{
    public class CommandParserOption
    {
        public String LongArg     { get; set; }
        /// <summary>
        /// A ShortArg of '\0' means the option has no short form; PrintUsageShort and PrintUsage
        /// then fall back to the long name.
        /// </summary>
        public char ShortArg      { get; set; }
        public String [] LongAliases { get; set; }
        public char [] ShortAliases { get; set; }
        public String Description { get; set; }
        public String DescArgHint { get; set; }

        /// <summary>
        /// Number of following command-line words this option consumes as its value; zero makes it
        /// a plain on/off flag.
        /// </summary>
        public int numWords { get; set; }
        /// <summary>
        /// Starts false in every constructor and becomes true once the option is found among the
        /// arguments.
        /// </summary>
        public bool isArgPresent { get; set; }
        /// <summary>
        /// Collected value words joined by single spaces; it stays empty for flags and for options
        /// that were not given.
        /// </summary>
        public String ArgValue { get; set; }

        public CommandParserOption(char _ShortArg, 
                                   String _LongArg, 
                                   String [] _LongAliases,
                                   char [] _ShortAliases,
                                   String _Description, 
                                   String _DescArgHint)
        {
            ShortArg     = _ShortArg;
            LongArg      = _LongArg;
            LongAliases  = _LongAliases;
            ShortAliases = _ShortAliases;
            Description  = _Description;
            DescArgHint  = _DescArgHint;
            // Constructors without a word count leave numWords at zero, so the option never takes
            // a value.
            numWords     = 0;

            isArgPresent=false;
            ArgValue="";
        }

        public CommandParserOption(char _ShortArg,
                                   String _LongArg,
                                   String[] _LongAliases,
                                   char[] _ShortAliases,
                                   String _Description,
                                   String _DescArgHint,
                                   int _NumWords)
        {
            ShortArg     = _ShortArg;
            LongArg      = _LongArg;
            LongAliases  = _LongAliases;
            ShortAliases = _ShortAliases;
            Description  = _Description;
            DescArgHint  = _DescArgHint;
            numWords     = _NumWords;

            isArgPresent=false;
            ArgValue="";
        }

        public CommandParserOption(char _ShortArg,
                                   String _LongArg,
                                   String _Description,
                                   String _DescArgHint)
        {

            ShortArg     = _ShortArg;
            LongArg      = _LongArg;
            // Null alias arrays still work in CatchesLong and CatchesShort, because Contains on a
            // null source throws and their catch blocks turn that into no match.
            LongAliases  = null;
            ShortAliases = null;
            Description  = _Description;
            DescArgHint  = _DescArgHint;
            numWords     = 0;

            isArgPresent=false;
            ArgValue="";
        }

        public CommandParserOption(char _ShortArg,
                                   String _LongArg,
                                   String _Description, 
                                   String _DescArgHint,
                                   int _NumWords)
        {
            ShortArg     = _ShortArg; 
            LongArg      = _LongArg;
            LongAliases  = null;
            ShortAliases = null;
            Description  = _Description; 
            DescArgHint  = _DescArgHint;
            numWords     = _NumWords;

            isArgPresent=false;
            ArgValue="";
        }


        /// <summary>
        /// Builds one bracketed synopsis entry and prefers the short form. For ShortArg 'w' and
        /// hint "5" the result is "[-w 5]"; with a null hint it is "[-w]"; with no short letter it
        /// uses "--" and the long name.
        /// </summary>
        public String PrintUsageShort()
        {
            String output="";

            if (DescArgHint != null)
            {
                if (ShortArg != '\0')
                    output += String.Format("[-{0} {1}]", ShortArg, DescArgHint);
                else
                    output += String.Format("[--{0} {1}]", LongArg, DescArgHint);
            }
            else
            {
                if (ShortArg != '\0')
                    output += String.Format("[-{0}]", ShortArg);
                else
                    output += String.Format("[--{0}]", LongArg);
            }
            return output;
        }

        public String PrintUsage()
        {
            String output="";

            // Shows only one spelling, the short one if present. A null DescArgHint formats as
            // empty text, so 'l' gives " -l \t: " followed by the description.
            if (ShortArg != '\0')
                output += String.Format(" -{0} {1}\t: {2}\n", ShortArg, DescArgHint, Description);
            else
                output += String.Format(" --{0} {1}\t: {2}\n", LongArg, DescArgHint, Description);

            return output;

        }

        /// <summary>
        /// Lists every spelling on its own line, each followed by the hint: short, long, then every
        /// short alias and every long alias, then the description indented by a tab.
        /// </summary>
        public String PrintUsageLong()
        {
            String output="";

            if (ShortArg != '\0')
                output += String.Format(" -{0} {1}\n", ShortArg, DescArgHint);
            if (LongArg != null)
                output += String.Format(" --{0} {1}\n", LongArg, DescArgHint);

            if (ShortAliases != null)
            {
                for (int i = 0; i < ShortAliases.Length; i++)
                    output += String.Format(" -{0} {1}\n", ShortAliases[i], DescArgHint);
            }
            if (LongAliases != null)
            {
                for (int i = 0; i < LongAliases.Length; i++)
                    output += String.Format(" --{0} {1}\n", LongAliases[i], DescArgHint);
            }

            output += String.Format("\t{0}\n", Description);

            return output;
        }


        // we're really here to sort out whether this single word represents this argument.

        public bool Catches (String arg)
        {
            // simple stuff first, these take care of the common cases
            if (arg.Length > 1)
                return CatchesLong(arg);
            else
                // if not, it must be the short circuit        
                return CatchesShort(arg[0]);
        }

        /// <summary>
        /// Exact, case-sensitive match against the long name first, then against the long aliases.
        /// </summary>
        public bool CatchesLong (String arg)
        {
            if (arg == LongArg)
                return true;

            try
            {
                // aliases are less easily matched
                if (LongAliases.Contains(arg))
                    return true;
            }
            catch
            {
                // Reached when LongAliases is null, so an option without long aliases matches only
                // its LongArg.
                return false;
            }
            return false;
        }

        /// <summary>
        /// Matches one character against ShortArg and then ShortAliases; the help option built with
        /// aliases {'?'} matches both 'h' and '?'.
        /// </summary>
        public bool CatchesShort (char arg)
        {
            if (arg == ShortArg)
                return true;

            try
            {
                // aliases are less easily matched
                if (ShortAliases.Contains(arg))
                    return true;
            }
            catch
            {
                return false;
            }
            return false;
        }


    }
}
