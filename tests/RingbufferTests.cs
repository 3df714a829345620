/*
 * Traces a ten-byte Ringbuffer across its end. Put returns the bytes taken, Get returns the bytes
 * copied, and Load is the percent full. After 6 bytes in and 4 out, 6 more go in and only 2 of 5
 * fit. Get then returns 5 through 2 in order.
 */
using Xunit;

namespace LastFMPPC.Tests
{
	public class RingbufferTests
	{
		[Fact]
		public void PutAndGetAcrossTheEndKeepOrderTakeWhatFitsAndTellLoad()
		{
			Ringbuffer ringbuffer = new Ringbuffer(10);
			byte[] data = { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12 };
			byte[] got = new byte[4];
			Assert.Equal(6, ringbuffer.Put(data, 0, 6));
			Assert.Equal(60, ringbuffer.Load);
			Assert.Equal(4, ringbuffer.Get(got));
			Assert.Equal(new byte[] { 1, 2, 3, 4 }, got);
			Assert.Equal(6, ringbuffer.Put(data, 6, 6));
			Assert.Equal(2, ringbuffer.Put(data, 0, 5));
			Assert.Equal(100, ringbuffer.Load);
			got = new byte[12];
			Assert.Equal(10, ringbuffer.Get(got));
			Assert.Equal(new byte[] { 5, 6, 7, 8, 9, 10, 11, 12, 1, 2, 0, 0 }, got);
			Assert.Equal(0, ringbuffer.Load);
		}
	}
}
