/*
 * Tests the PerformanceTest program, loaded under the perf alias, against the lab server. Start
 * fills in the form and clicks Test. Finished waits for a final status and checks that every
 * status write happened on the form's thread. Started begins a long run so a test can break it off
 * midway. Private fields are read by reflection through Field.
 */
extern alias perf;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Web.Services.Protocols;
using System.Windows.Forms;
using Xunit;

namespace DCL.Tests
{
	[Collection("Lab")]
	public class PerformanceTestTests
	{
		/// <summary>
		/// Set by the TextChanged handler that Start adds, reset on each Start and checked by
		/// Finished.
		/// </summary>
		private static bool writtenOffThread;

		/// <summary>Fills in the form and clicks Test, noting a status written off the form's thread.</summary>
		private static Form Start(string user, string password, string file, string number)
		{
			Form form = Ui.Show(() => new perf::PerformanceTest.PerformanceTest());
			TextBox status = Ui.Get<TextBox>(form, "tbStatus");
			writtenOffThread = false;
			status.TextChanged += (s, e) => writtenOffThread |= status.InvokeRequired;
			Ui.Do(form, () =>
			{
				Ui.Get<TextBox>(form, "tbUsername").Text = user;
				Ui.Get<TextBox>(form, "tbPassword").Text = password;
				Ui.Get<TextBox>(form, "tbFileName").Text = file;
				Ui.Get<TextBox>(form, "tbNumberOfJobs").Text = number;
				Ui.Get<Button>(form, "btTest").PerformClick();
			});
			return form;
		}

		private static string Finished(Form form)
		{
			TextBox status = Ui.Get<TextBox>(form, "tbStatus");
			// "Prepare for testing..." and "Testing..." are the interim texts, so any other
			// non-empty text is the result.
			Ui.WaitFor(() => status.Text != "" && status.Text != "Prepare for testing..." && status.Text != "Testing...");
			Assert.False(writtenOffThread, "the status is written on the form's thread");
			return status.Text;
		}

		private static string Run(string user, string password, string file, string number)
		{
			Form form = Start(user, password, file, number);
			string result = Finished(form);
			Ui.Do(form, form.Close);
			return result;
		}

		/// <summary>Starts a long test and waits for its first rounds.</summary>
		private static Form Started(string user, string file)
		{
			// 99999 rounds keep the test running until it is broken off. A progress value above 0
			// means that at least one round has ended.
			Form form = Start(user, "pw", file, "99999");
			ProgressBar bar = Ui.Get<ProgressBar>(form, "progressBar");
			Ui.WaitFor(() => Ui.Run(form, () => bar.Value) > 0);
			return form;
		}

		private static object Field(Form form, string name)
		{
			return typeof(perf::PerformanceTest.PerformanceTest).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
		}

		[Fact]
		public void TestWritesOneTimeALineForEachRound()
		{
			LabFixture.Send("user0", "Elevator", "class A {}");
			string file = Path.GetTempFileName();
			// Five rounds give five lines, each a non-negative whole number.
			Assert.Equal("Test finished", Run("user0", "pw", file, "5"));
			string[] lines = File.ReadAllLines(file);
			Assert.Equal(5, lines.Length);
			Assert.All(lines, l => Assert.True(int.Parse(l) >= 0));
		}

		/// <summary>
		/// user1 never has a job sent, so valid input ends with "No jobs found." 123456 is over the
		/// limit and "five" is not a number.
		/// </summary>
		[Theory]
		[InlineData("", "pw", "r.dat", "5", "Please enter a username!")]
		[InlineData("user1", "", "r.dat", "5", "Please enter a password!")]
		[InlineData("user1", "pw", "", "5", "Please enter a file name!")]
		[InlineData("user1", "pw", "r.dat", "", "Please enter a number!")]
		[InlineData("user1", "pw", "r.dat", "123456", "Number to large!")]
		[InlineData("user1", "pw", "r.dat", "five", "Please enter a number!")]
		[InlineData("user1", "pw", "r.dat", "-3", "Number must be greater than 0!")]
		[InlineData("user1", "wrong", "r.dat", "5", "Invalid username or password.")]
		[InlineData("user1", "pw", "r.dat", "5", "No jobs found.")]
		public void TestRefusesBadInputAndAccounts(string user, string password, string file, string number, string message)
		{
			Assert.Equal(message, Run(user, password, file, number));
		}

		[Fact]
		public void TestRefusesAFileThatCannotBeCreated()
		{
			LabFixture.Send("user2", "Elevator", "class A {}");
			// The folder does not exist, so the results file cannot be created.
			Assert.Equal("Invaild file name", Run("user2", "pw", "/no/such/folder/r.dat", "5"));
		}

		[Fact]
		public void ALostConnectionOrAClosedWindowEndsTheTestAndKeepsTheTimesSoFar()
		{
			LabFixture.Send("user21", "Elevator", "class A {}");
			string file = Path.GetTempFileName();
			Form form = Started("user21", file);
			((SoapHttpClientProtocol) Field(form, "experimentService")).Url = "http://127.0.0.1:1/";
			Assert.Equal("Connection to DCL failed", Finished(form));
			Assert.Equal(Ui.Run(form, () => Ui.Get<ProgressBar>(form, "progressBar").Value), File.ReadAllLines(file).Length);
			Ui.Do(form, form.Close);

			form = Started("user21", file);
			// The thread is read before the form closes. Joining it then shows that closing the
			// window ends the run.
			Thread test = (Thread) Field(form, "testThread");
			Ui.Do(form, form.Close);
			Assert.True(test.Join(30000), "the test goes on after its window closed");
			Assert.NotEmpty(File.ReadAllLines(file));
		}

		[Fact]
		public void CancelEndsTheProgram()
		{
			Form form = Ui.Show(() => new perf::PerformanceTest.PerformanceTest());
			// Cancel closes the form, which disposes it.
			Ui.Do(form, () => Ui.Get<Button>(form, "btCancel").PerformClick());
			Ui.WaitFor(() => form.IsDisposed);
		}
	}
}
