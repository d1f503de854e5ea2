extern alias perf;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace DCL.Tests
{
	[Collection("Lab")]
	public class PerformanceTestTests
	{
		private static string Run(string user, string password, string file, string number)
		{
			Form form = Ui.Show(() => new perf::PerformanceTest.PerformanceTest());
			TextBox status = Ui.Get<TextBox>(form, "tbStatus");
			Ui.Do(form, () =>
			{
				Ui.Get<TextBox>(form, "tbUsername").Text = user;
				Ui.Get<TextBox>(form, "tbPassword").Text = password;
				Ui.Get<TextBox>(form, "tbFileName").Text = file;
				Ui.Get<TextBox>(form, "tbNumberOfJobs").Text = number;
				Ui.Get<Button>(form, "btTest").PerformClick();
			});
			Ui.WaitFor(() => status.Text != "" && status.Text != "Prepare for testing..." && status.Text != "Testing...");
			string result = status.Text;
			Ui.Do(form, form.Close);
			return result;
		}

		[Fact]
		public void TestWritesOneTimeALineForEachRound()
		{
			LabFixture.Send("user0", "Elevator", "class A {}");
			string file = Path.GetTempFileName();
			Assert.Equal("Test finished", Run("user0", "pw", file, "5"));
			string[] lines = File.ReadAllLines(file);
			Assert.Equal(5, lines.Length);
			Assert.All(lines, l => Assert.True(int.Parse(l) >= 0));
		}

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
			Assert.Equal("Invaild file name", Run("user2", "pw", "/no/such/folder/r.dat", "5"));
		}

		[Fact]
		public void CancelEndsTheProgram()
		{
			Form form = Ui.Show(() => new perf::PerformanceTest.PerformanceTest());
			Ui.Do(form, () => Ui.Get<Button>(form, "btCancel").PerformClick());
			Ui.WaitFor(() => form.IsDisposed);
		}
	}
}
