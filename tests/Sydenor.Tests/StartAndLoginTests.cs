using System.IO;
using Xunit;

namespace Sydenor.Tests
{
    /// <summary>
    /// xUnit creates one ProgramRun for the whole collection and runs its member classes one at a
    /// time instead of in parallel.
    /// </summary>
    [CollectionDefinition("Program")]
    public class ProgramCollection : ICollectionFixture<ProgramRun>
    {
    }

    /// <summary>Jobs J1-J4 of the start and login, run from the Player's start against the server stand-in.</summary>
    [Collection("Program")]
    public class StartAndLoginTests
    {
        private readonly ProgramRun run;

        public StartAndLoginTests(ProgramRun run)
        {
            this.run = run;
        }

        [Fact]
        public void StartOnEmptyDataShowsLoginScreen()
        {
            var (exitCode, output) = run.Player(ProgramRun.NewDataDir(), "waitfor LoginButton", "show", "quit");

            Assert.True(exitCode == 0, output);
            Assert.Contains("#EmailTextField", output);
            Assert.Contains("#PasswordTextField", output);
        }

        [Fact]
        public void InvalidInputAndWrongPasswordShowTheirErrors()
        {
            // Three attempts in order: an email with no password raises the password error, a
            // malformed email raises the email error, and a wrong password brings the server's
            // login error text.
            var (exitCode, output) = run.Player(ProgramRun.NewDataDir(),
                "waitfor LoginButton",
                "type EmailTextField user@example.com",
                "click LoginButton",
                "waitfor PasswordErrorLabel",
                "type EmailTextField not-an-email",
                "type PasswordTextField user123",
                "click LoginButton",
                "waitfor EmailErrorLabel",
                "type EmailTextField user@example.com",
                "type PasswordTextField wrong",
                "click LoginButton",
                "waitfor LoginErrorLabel Invalid email or password",
                "quit");

            Assert.True(exitCode == 0, output);
        }

        [Fact]
        public void LoginIsRememberedUntilLogout()
        {
            var data = ProgramRun.NewDataDir();
            // First run logs in and quits; the data folder is kept so the next run starts from the
            // saved session.
            var login = run.Player(data,
                "waitfor LoginButton",
                "type EmailTextField user@example.com",
                "type PasswordTextField user123",
                "click LoginButton",
                "waitfor LogoutButton",
                "quit");
            Assert.True(login.ExitCode == 0, login.Output);

            // Starting straight at the logout button shows the login was remembered; logging out
            // here clears it for the third run.
            var restart = run.Player(data, "waitfor LogoutButton", "click LogoutButton", "waitfor LoginButton", "quit");
            Assert.True(restart.ExitCode == 0, restart.Output);

            // Waits two extra seconds after the login screen appears, so a delayed automatic login
            // would still have time to show a logout button.
            var afterLogout = run.Player(data, "waitfor LoginButton", "wait 2", "show", "quit");
            Assert.True(afterLogout.ExitCode == 0, afterLogout.Output);
            Assert.DoesNotContain("#LogoutButton", afterLogout.Output);
        }

        [Fact]
        public void NewerVersionIsOfferedAndHigherMinimumIsRequired()
        {
            var versions = Path.Combine(run.StateDir, "cdn", "rrc", "rrc-versions.json");
            var original = File.ReadAllText(versions);
            try
            {
                // Raises only latest_version, which should bring up the optional-update dialog.
                File.WriteAllText(versions, original.Replace("\"latest_version\": \"1.0.0\"", "\"latest_version\": \"1.1.0\""));
                var available = run.Player(ProgramRun.NewDataDir(), "waitfor LoginButton", "waitfor TitleLabel", "show", "quit");
                Assert.True(available.ExitCode == 0, available.Output);

                // Replaces every quoted "1.0.0" in the file, so any other version field holding
                // that value rises to 1.1.0 as well.
                File.WriteAllText(versions, original.Replace("\"1.0.0\"", "\"1.1.0\""));
                var required = run.Player(ProgramRun.NewDataDir(), "waitfor LoginButton", "waitfor TitleLabel", "show", "quit");
                Assert.True(required.ExitCode == 0, required.Output);
                // The two dialogs are told apart by their title line alone.
                Assert.NotEqual(Dialog(available.Output), Dialog(required.Output));
            }
            finally
            {
                File.WriteAllText(versions, original);
            }
        }

        /// <summary>
        /// Returns the dump line from the first "#TitleLabel" up to the next newline.
        /// </summary>
        private static string Dialog(string output)
        {
            var start = output.IndexOf("#TitleLabel");
            return output.Substring(start, output.IndexOf('\n', start) - start);
        }
    }
}
