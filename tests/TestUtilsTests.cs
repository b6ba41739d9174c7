/*
 * Tests reading embedded resources by a relative path written with either / or \, through both the
 * Assembly extension and the TestUtils helpers.
 */
using System;
using System.Reflection;
using MailClient.Utils.Testing;
using Xunit;

namespace MailClient.Tests
{
	public class TestUtilsTests
	{
		[Fact]
		public void ReadsEmbeddedResourceByRelativePath()
		{
			using (var reader = Assembly.GetExecutingAssembly().GetEmbededResourceAsReader("Data/sample.txt"))
				Assert.Equal("first line", reader.ReadLine());
			using (var reader = TestUtils.GetEmbededResourceAsReader("Data\\sample.txt"))
				Assert.Equal("second line", reader.ReadToEnd().Split('\n')[1]);
		}

		[Fact]
		public void MissingResource()
		{
			// For a missing resource the stream is null, while the reader variant throws
			// ArgumentNullException.
			Assert.Null(TestUtils.GetEmbededResourceAsStream("Data/missing.txt"));
			Assert.Throws<ArgumentNullException>(() => TestUtils.GetEmbededResourceAsReader("Data/missing.txt"));
		}
	}
}
