/*
 * Checks how the service's command line is parsed into a verb and its options object by the
 * CommandLine library, using CommandLineOptions. One test checks the installer parameters and the
 * account flag after install; the other checks that unknown input is refused. The assembly
 * attribute stops tests from running in parallel across the whole test assembly. Tests here change
 * static state such as Service1.UseUserAccount, and Driver sets process environment variables.
 */
using System.IO;
using CommandLine;
using PrilaRio.dnaFusion.Bosch;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrilaRio.dnaFusion.Bosch.Tests
{
    public class CommandLineTests
    {
        /// <summary>
        /// The verb and options come only from the parser's callback, so both stay null when it is
        /// never invoked; the return value is the parser's own success flag.
        /// </summary>
        private static bool Parse(string[] args, out string verb, out object subOptions, TextWriter help = null)
        {
            string invokedVerb = null;
            object invoked = null;
            var parsed = new Parser(p =>
            {
                p.CaseSensitive = false;
                p.HelpWriter = help;
            }).ParseArguments(args, new CommandLineOptions(), (v, o) =>
            {
                invokedVerb = v;
                invoked = o;
            });
            verb = invokedVerb;
            subOptions = invoked;
            return parsed;
        }

        [Fact]
        public void InstallWithAccountGivesInstallerTokensAndUsesTheAccount()
        {
            // Resetting the static flag first means the later assertion proves that parsing
            // install with an account set it.
            Service1.UseUserAccount = false;
            Assert.True(Parse(new[] { "install", "--Username", "u", "-p", "p" }, out var verb, out var options));

            Assert.Equal("install", verb);
            Assert.Equal(new[] { "/username=u", "/password=p" }, ((IManagedInstaller)options).Parameters(false));
            Assert.True(Service1.UseUserAccount);
        }

        [Fact]
        public void UnknownVerbOrOptionIsRefusedWithHelp()
        {
            var help = new StringWriter();
            Assert.False(Parse(new[] { "reinstall" }, out _, out _, help));
            Assert.Contains("uninstall", help.ToString());
            // An unknown option on a known verb also fails, and the callback is never reached, so
            // options stays null.
            Assert.False(Parse(new[] { "start", "--colour", "red" }, out _, out var options));
            Assert.Null(options);
        }
    }
}
