using System;
using System.Collections.Generic;
using System.Linq;

namespace CommandLineParser
{
    /// <summary>
    /// Parses the command line once, in the constructor. Flag and FlagValue then read the results
    /// stored on the option objects.
    /// </summary>
    public class Parser
    {
        /// <summary>
        /// Static, so each constructor call replaces the list for every Parser instance. Queries
        /// always read the most recently passed list.
        /// </summary>
        private static List<CommandParserOption> pArgs = new List<CommandParserOption>();
        /// <summary>
        /// Words not taken by any option, each preceded by a space. Stays null when there are none.
        /// </summary>
        public String unhandled_args;

        /// <summary>
        /// Strips one leading dash only, so "-h" and "h" match the same option. arg must be
        /// non-empty. Returns false for an unknown name or an option that was not given.
        /// </summary>
        public bool Flag (String arg)
        {
            // trim off leading -'s.  why do your users feed you this stuff anyways?
            if (arg[0] == '-')
                arg = arg.Substring(1);

            for (int i = 0; i < pArgs.Count(); i++)
            {
                // matching longform arg
                if ((arg.Length > 0) && (pArgs[i].Catches(arg)))
                    return pArgs[i].isArgPresent;
            
                // must be a shortform arg
                if ((arg.Length == 1) && (pArgs[i].CatchesShort(arg[0])))
                    return pArgs[i].isArgPresent;
            }
            return false;
        }

        /// <summary>
        /// Returns "" when the option is unknown, was not given, or took no value.
        /// </summary>
        public String FlagValue(String arg)
        {
            for (int i = 0; i < pArgs.Count(); i++)
            {
                // trim off leading -'s.  why do your users feed you this stuff anyways?
                if (arg[0] == '-')
                    arg = arg.Substring(1);

                // matching longform arg
                if ((arg.Length > 1) && (pArgs[i].Catches(arg)))
                    if (pArgs[i].isArgPresent)
                        return pArgs[i].ArgValue;

                // must be a shortform arg
                if ((arg.Length == 1) && (pArgs[i].CatchesShort(arg[0])))
                    if (pArgs[i].isArgPresent)
                        return pArgs[i].ArgValue;

            }
            return "";
        }

        // message is potentially eg. '-t' or '--time'
        //                         or 't'  or 'time'

        private static bool hasFlag(List<CommandParserOption> pArgs, String arg)
        {

            // True when any option matches arg. An empty arg matches nothing, since neither length
            // test passes.
            for (int i = 0; i < pArgs.Count(); i++)
            {
                // matching longform arg
                if ((arg.Length > 1) && (pArgs[i].Catches(arg)))
                    return true;

                // must be a shortform arg
                if ((arg.Length == 1) && (pArgs[i].CatchesShort(arg[0])))
                    return true;
            }
            return false;
        }

        private static bool requiresArg(List<CommandParserOption> pArgs, String arg)
        {
            // The first matching option decides. Returns true only when it takes at least one
            // word, and false for unknown names.
            for (int i = 0; i < pArgs.Count(); i++)
            {
                if (((arg.Length > 1) && (pArgs[i].Catches(arg))) ||
                    ((arg.Length == 1) && (pArgs[i].CatchesShort(arg[0]))))
                {
                    if (pArgs[i].numWords > 0)
                        return true;
                    else
                        return false;
                }
            }
            return false;
        }

        public String Usage()
        {
            String output="";

            for (int i = 0; i < pArgs.Count(); i++)
            {
                output += pArgs[i].PrintUsage();
            }
            return output;
        }

        public String UsageLong()
        {
            String output="";

            for (int i = 0; i < pArgs.Count(); i++)
            {
                output += pArgs[i].PrintUsageLong();
            }
            return output;
        }

        public String UsageShort()
        {
            String output="";

            for (int i = 0; i < pArgs.Count(); i++)
            {
                output += pArgs[i].PrintUsageShort();
                // Every entry gets a trailing space, including the last.
                output += " ";
            }
            return output;
        }

        /// <summary>
        /// Prints the long name and value of each option given, then the leftover words.
        /// </summary>
        public void Dump()
        {
            for (int i = 0; i < pArgs.Count(); i++)
            {
                if (pArgs[i].isArgPresent)
                {
                    Console.WriteLine(pArgs[i].LongArg + " : " + pArgs[i].ArgValue);
                }
            }
            Console.WriteLine ("--");
            Console.WriteLine(unhandled_args);
        }

        /// <summary>
        /// Two passes. The first rewrites args into "-x", "--name" or plain words and drops unknown
        /// options with a warning. The second marks options present, takes their values and
        /// collects the rest.
        /// </summary>
        public Parser(List<CommandParserOption> PossibleArgs, String[] args)
        {
            pArgs = PossibleArgs;

            // reformat the args so that everything is a bit simpler to parse
            List<String> tmpargs = new List<string>();
            
            // Once "--" is seen, it and every later word are copied unchanged, so the second pass
            // stops option handling at the same point.
            bool haveDoubleDash = false;

            // reformat short args
            // "-lf6" becomes ["-l","-f", "6"]
            // assuming a, l, and f are flagged args and that -f has a required argument

            foreach (String arg in args)
            {
                if (arg == "--")
                    haveDoubleDash = true;

                if (haveDoubleDash == true)
                {
                    // banzai!  dump the rest of EVERYTHING into the remaining args pile
                    tmpargs.Add(arg);
                }
                else if (arg.Length > 1 && arg[0] == '-' && arg[1] != '-')
                {
                    // flags, like "-lisa"
                    for (int i = 1; i < arg.Length; i ++)
                    {
                        // An option that needs a value ends the bundle. The rest of the word
                        // becomes its value, e.g. "-i2" gives ["-i","2"], and later characters are
                        // not read as flags.
                        if (requiresArg(PossibleArgs, arg[i].ToString()))
                        {
                            tmpargs.Add("-" + arg[i]);
                            if (arg.Length > i + 1)
                                tmpargs.Add(arg.Substring(i + 1));   // we'll just have that take the balance of the rest of the arg, regardless of whether more args are required or not
                            // Setting i past the end ends the loop, and continue skips the flag
                            // lookup below for this character.
                            i = arg.Length;    // and terminate the for loop
                            continue;          // so we never get to the next section.  obviously this is a super-rough cut just for this project
                        }

                        if (hasFlag(PossibleArgs, arg[i].ToString()))
                        {
                            // short form, only one char
                            tmpargs.Add("-" + arg[i]);
                        }
                        else
                        {
                            // Unknown characters are dropped, not passed on as plain words.
                            Console.WriteLine("Warning: Possible input error: arg -{0} not found in argument dictionary", arg[i]);
                        }
                    }
                }
                else if ((arg.Length > 2) && (arg.Substring(0,2) == "--"))
                {
                    // ahhh, finally, a full length arg
                    if (hasFlag(PossibleArgs, arg.Substring(2, arg.Length - 2)))
                    {
                        tmpargs.Add(arg);
                    }
                    else
                    {
                        // Only the unknown name is dropped. A value word after it is still passed
                        // through and ends up in unhandled_args.
                        Console.WriteLine("Warning: Possible input error: arg {0} not found in argument dictionary", arg);
                    }
                }
                else if (arg.Length > 1 && arg[0] == '/')
                {
                    // so many args, so little time.
                    if (arg.Length == 2)
                    {
                        // Slash forms become dash forms: "/l" becomes "-l" and "/list" becomes
                        // "--list".
                        if (hasFlag(PossibleArgs, arg[1].ToString()))
                        {
                            // short form, only one char
                            tmpargs.Add("-" + arg[1]);
                        }
                        else
                        {
                            Console.WriteLine("Warning: possible input error: arg /{0} not found in argument dictionary", arg[1]);
                        }
                    }
                    else
                    {
                        if (hasFlag(PossibleArgs, arg.Substring(1, arg.Length - 1)))
                        {
                            tmpargs.Add("--" + arg.Substring(1, arg.Length - 1));
                        }
                        else
                        {
                            Console.WriteLine("Warning: possible input error: arg /{0} not found in argument dictionary", arg.Substring(1,arg.Length-1));
                        }
                    }
                }
                else
                {
                    // Values, plain words and a lone "-" pass through unchanged.
                    tmpargs.Add(arg);
                }

            } // end of foreach (String arg in args)

            // now the args are more user-friendly

            haveDoubleDash = false;

            for (int i = 0; i < tmpargs.Count(); i++)
            {
                // The "--" marker itself is not added to unhandled_args.
                if (tmpargs[i] == "--")
                    haveDoubleDash = true;
                else if (haveDoubleDash == true)
                {
                    // banzai!  dump the rest of EVERYTHING into unhandled_args
                    unhandled_args += " " + tmpargs[i];
                    continue;
                }

                else if (((tmpargs[i].Length > 1) && (tmpargs[i].Substring(0, 1) == "-")) ||
                        ((tmpargs[i].Length > 1) && (tmpargs[i].Substring(0, 2) == "--")))
                {
                    for (int j = 0; j < pArgs.Count(); j++)
                    {
                        // TrimStart removes all leading dashes, so "-w" and "--wait" reach Catches
                        // as "w" and "wait".
                        if (pArgs[j].Catches(tmpargs[i].TrimStart('-')))
                        {
                            pArgs[j].isArgPresent = true;

                            // Takes up to numWords following words, even ones starting with a
                            // dash, and stops at the end of the list. E.g. ["-w","3"] sets
                            // ArgValue to "3" and skips over the "3".
                            if (pArgs[j].numWords > 0)
                            {
                                // eat as many 'words' 1 at a time until we're out of words or we have enough values

                                for (int k = 0; k < pArgs[j].numWords && i + k + 1 < tmpargs.Count(); k++)
                                {
                                    // take the next word, ie. tmpargs[i+k+1]
                                    pArgs[j].ArgValue += tmpargs[i + k + 1];
                                    // dump a space just to make it more readable
                                    pArgs[j].ArgValue += " ";
                                }

                                // Drops the separator added after the last word. i then advances
                                // by numWords; if fewer words remained, the loop condition ends
                                // the loop.
                                pArgs[j].ArgValue = pArgs[j].ArgValue.TrimEnd(new Char[] {' '});

                                // jump forward
                                i += pArgs[j].numWords;
                                break;
                            }
                            else
                            {
                                break;
                            }
                        }
                    }
                }
                else
                {
                    // Words outside any option's value are appended with a leading space, e.g. "a
                    // b" gives " a b".
                    unhandled_args += " " + tmpargs[i];
                }
            }

        } // end of Parser(List<CommandParserOption> PossibleArgs, String[] args)

    } // end of class Parser

}
