/*
 * Unit tests for Data's gun-code arithmetic and its known-code handling through Control, for
 * Utils.FormatMS, RefCounter and the CreateTimeoutScope extension.
 */
using System;
using System.Threading;
using PelneZo.Controllers;
using PelneZo.Models;
using Xunit;

namespace PelneZo.Tests
{
	public class GunCodeTests
	{
		[Fact]
		public void GunCodeDigitsSumToOneAndAChangedDigitFails()
		{
			var data = new Data();

			// The last six digits 556867 are cut to tens of ms, 55686, whose digits sum to 30, so
			// the check digit is 1 and the total ends in 1.
			Assert.Equal(556861, data.ConvertGps1970ToGunCode(1797179556867));
			// Digits already summing to 1: the check digit is 0.
			Assert.Equal(100000, data.ConvertGps1970ToGunCode(1000100009));
			Assert.True(Data.ValidateGunCode(556861));
			Assert.False(Data.ValidateGunCode(556871));
		}

		[Fact]
		public void DeltaWrapsAtAMillionMS()
		{
			// Deltas use the first five digits in 10 ms units: 55723 − 55686 = 37, so 370 ms; 15 −
			// 99987 wraps to 28, so 280 ms.
			Assert.Equal(370, Data.CalculateGunCodeDeltaMS(556861, 557239));
			Assert.Equal(280, Data.CalculateGunCodeDeltaMS(999871, 151));
		}
	}

	public class UpdateStartsTests
	{
		private readonly Data _data = new Data();

		public UpdateStartsTests()
		{
			// Control recomputes the starts whenever the known code changes, as in the app.
			new Control(_data);
			_data.Starts.Add(new Start("10:00:01", 557239));
		}

		[Fact]
		public void ValidKnownCodeFillsResults()
		{
			_data.KnownGunCode = "556861";

			// 0.37 is the 370 ms between 556861 and this start's 557239.
			Assert.Equal("0.37", _data.Starts[0].TimeResult);
			Assert.Equal("Time results updated", _data.Status);
		}

		[Theory]
		[InlineData("556862")]
		[InlineData("55x861")]
		public void BadKnownCodeEmptiesResults(string knownGunCode)
		{
			_data.KnownGunCode = "556861";
			// Setting a valid code first shows the bad one clears existing results; a non-number
			// gives the same status as a bad checksum.
			_data.KnownGunCode = knownGunCode;

			Assert.Equal("", _data.Starts[0].TimeResult);
			Assert.Equal("Bad GunCode checksum", _data.Status);
		}

		[Fact]
		public void BlankKnownCodeKeepsStatus()
		{
			_data.Status = "Sync";
			// Blank input changes neither the results nor the status.
			_data.KnownGunCode = " ";

			Assert.Equal("Sync", _data.Status);
		}
	}

	public class FormatMSTests
	{
		[Fact]
		public void FormatsSecondsMinutesHoursAndSign()
		{
			// The hundredths are truncated, as 3723456 giving .45 shows; the true flag forces the
			// minutes field even below a minute.
			Assert.Equal("1.23", Utils.FormatMS(1234, false));
			Assert.Equal("0:05.00", Utils.FormatMS(5000, true));
			Assert.Equal("1:01.23", Utils.FormatMS(61234, false));
			Assert.Equal("1:02:03.45", Utils.FormatMS(3723456, false));
			Assert.Equal("-1:01.23", Utils.FormatMS(-61234, false));
		}
	}

	public class RefCounterTests
	{
		[Fact]
		public void ReleasedOnceAtZero()
		{
			var released = 0;
			var counter = new RefCounter<string>(() => released++, "target", null, false);

			counter.AddRef();
			counter.AddRef();
			counter.Release();
			Assert.Equal(0, released);
			counter.Release();
			Assert.Equal(1, released);
			// A Release after the count has reached zero doesn't call the release action again.
			counter.Release();
			Assert.Equal(1, released);
		}

		[Fact]
		public void DebugHistoryGrows()
		{
			var counter = new RefCounter<string>(() => { }, "target", "counter", true);

			counter.AddRef();
			counter.AddRef();
			counter.AddRef();
			counter.Release();

			// The third AddRef's entry records the calling test method's name.
			Assert.Contains(nameof(DebugHistoryGrows), counter.DbgAddRefs[2]);
			Assert.NotNull(counter.DbgReleases[0]);
		}
	}

	public class TimeoutScopeTests
	{
		private class Counted : IDisposable
		{
			public int Disposed;
			public void Dispose() => Disposed++;
		}

		[Fact]
		public void DisposesWhenTheTimeRunsOut()
		{
			var counted = new Counted();
			var scope = counted.CreateTimeoutScope(TimeSpan.FromMilliseconds(50));

			// SpinUntil polls for up to 5 s, well past the 50 ms time-out.
			Assert.True(SpinWait.SpinUntil(() => counted.Disposed == 1, 5000));
			scope.Dispose();
		}

		[Fact]
		public void ClosingInTimeDisposesOnce()
		{
			var counted = new Counted();
			var scope = counted.CreateTimeoutScope(TimeSpan.FromMilliseconds(200));

			Assert.Equal(0, counted.Disposed);
			scope.Dispose();
			// Waiting past the 200 ms deadline shows the time-out doesn't dispose a second time
			// after the scope closed.
			Thread.Sleep(400);
			Assert.Equal(1, counted.Disposed);
		}
	}
}
