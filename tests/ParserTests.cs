/*
 * Builds a Parser over the same five options and checks how words become flags and values. It
 * covers bundled and glued short flags, slash forms, the -- separator, odd words and unknown
 * letters. Flag and FlagValue are asked by long name, by letter, or by letter with a dash, and
 * words the parser does not take are gathered in unhandled_args.
 */
using System;
using System.Collections.Generic;
using System.IO;

using CommandLineParser;
using Xunit;

namespace killabit.Tests
{
    // the parser's rules as Program's options meet them
    public class ParserTests
    {
        private static Parser Parse(params String[] args)
        {
            // w and t, built with a default and a trailing 1, take a value. Help also answers to
            // ?.
            return new Parser(new List<CommandParserOption>()
            {
                new CommandParserOption('w', "wait", "Wait X seconds between screen prints", "5", 1),
                new CommandParserOption('4', "layer4", "collect data based on IP address:port pairs", null),
                new CommandParserOption('c', "combine", "combine matching pairs (ignore direction)", null),
                new CommandParserOption('t', "top", "only display the top X pairs (by traffic)", "10", 1),
                new CommandParserOption('h', "help", null, new char [] {'?'}, "Display usage", null)
            }, args);
        }

        [Fact]
        public void ShortFlags_BundleAndTakeValuesGluedOrApart()
        {
            // 4 and c share one word; t takes the rest of its own word as its value, and w takes
            // the next word.
            Parser p = Parse("-4c", "-t2", "-w", "3");

            Assert.True(p.Flag("layer4"));
            Assert.True(p.Flag("-c"));
            Assert.False(p.Flag("help"));
            Assert.Equal("2", p.FlagValue("top"));
            Assert.Equal("3", p.FlagValue("w"));
            Assert.Equal("8", Parse("-ct8").FlagValue("top"));
        }

        [Fact]
        public void SlashForms_ActAsShortAndLongFlags()
        {
            Parser p = Parse("/?", "/combine", "/t", "7");

            Assert.True(p.Flag("-h"));
            Assert.True(p.Flag("combine"));
            Assert.Equal("7", p.FlagValue("top"));
        }

        [Fact]
        public void DoubleDash_HandsTheRestToUnhandledArgs()
        {
            Parser p = Parse("-c", "--", "-4", "x");

            Assert.True(p.Flag("c"));
            Assert.False(p.Flag("layer4"));
            Assert.Equal(" -4 x", p.unhandled_args);
        }

        [Fact]
        public void LoneDashEmptyWordAndValueMissingAtTheEnd_ParseWithoutThrowing()
        {
            // The lone dash and the empty word go to unhandled_args, each after a space. A -t with
            // nothing after it is still set, with an empty value rather than its default 10.
            Parser p = Parse("-", "", "-c", "-t");

            Assert.True(p.Flag("c"));
            Assert.True(p.Flag("top"));
            Assert.Equal("", p.FlagValue("top"));
            Assert.Equal(" - ", p.unhandled_args);
        }

        [Fact]
        public void LongNameWithDash_IsCaught()
        {
            Parser p = new Parser(new List<CommandParserOption>() { new CommandParserOption('d', "dry-run", "only show what would be done", null) }, new[] { "--dry-run" });

            Assert.True(p.Flag("dry-run"));
        }

        [Fact]
        public void UnknownArgument_WarnsAndTheRestStillParse()
        {
            TextWriter console = Console.Out;
            StringWriter printed = new StringWriter();
            Console.SetOut(printed);
            try
            {
                Parser p = Parse("-x4", "--wait", "9");

                // Only the unknown letter is reported, on one line ending in \n, and the 4 bundled
                // after it still counts.
                Assert.Equal("Warning: Possible input error: arg -x not found in argument dictionary\n", printed.ToString());
                Assert.True(p.Flag("4"));
                Assert.Equal("9", p.FlagValue("wait"));
            }
            finally
            {
                Console.SetOut(console);
            }
        }
    }
}
