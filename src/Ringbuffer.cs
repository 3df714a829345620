/*
 * Fixed-size circular byte buffer shared by the streaming and playing threads, with a Mutex
 * guarding every member. freeOffset is the next write position, and the stored data is the load
 * bytes just before it, wrapping past the end. Load reports the fill as an integer percent.
 */
using System.Threading;

namespace LastFMPPC
{
	internal class Ringbuffer
	{
		private byte[] buffer;
		private int freeOffset = 0;
		private int load = 0;
		private Mutex mutex = new Mutex();
		public Ringbuffer(int size)
		{
			buffer = new byte[size];
		}

		public int Load
		{
			get
			{
				mutex.WaitOne();
				int l = load * 100 / buffer.Length;
				mutex.ReleaseMutex();
				return l;
			}
		}

		public int Put(byte[] buffer, int offset, int size)
		{
			mutex.WaitOne();
			// Writes at most the free space. With 10 bytes, freeOffset 8, load 2, putting 5: two
			// bytes go to 8 and 9, three go to 0 to 2, and freeOffset becomes 3.
			int low = (this.buffer.Length - load) > size ? size : (this.buffer.Length - load);
			if (low > 0)
			{
				if ((freeOffset + low) > this.buffer.Length)
				{
					int n = this.buffer.Length - freeOffset;
					for (int i = 0; i < n; i++)
					{
						this.buffer[freeOffset + i] = buffer[offset + i];
					}
					for (int i = 0; i < (low - n); i++)
					{
						this.buffer[i] = buffer[offset + n + i];
					}
					freeOffset = (low - n);
				}
				else
				{
					for (int i = 0; i < low; i++)
					{
						this.buffer[freeOffset + i] = buffer[offset + i];
					}
					freeOffset += low;
				}
				load += low;
			}
			mutex.ReleaseMutex();
			return low;
		}

		public int Get(byte[] buffer)
		{
			mutex.WaitOne();
			// Copies at most the caller's buffer length.
			int low = load < buffer.Length ? load : buffer.Length;
			if (low > 0)
			{
				if (freeOffset >= load)
				{
					int offset = freeOffset - load;
					for (int i = 0; i < low; i++)
					{
						buffer[i] = this.buffer[offset + i];
					}
				}
				else
				{
					// Reading starts load bytes behind freeOffset and wraps when that goes
					// negative: length 10, freeOffset 3, load 5 gives start 8, copying 2 bytes
					// from 8 and the other 3 from 0.
					int offset = freeOffset - load + this.buffer.Length;
					int cnt = this.buffer.Length - offset;
					cnt = cnt < low ? cnt : low;
					for (int i = 0; i < cnt; i++)
					{
						buffer[i] = this.buffer[offset + i];
					}
					for (int i = 0; i < (low - cnt); i++)
					{
						buffer[cnt + i] = this.buffer[i];
					}
				}
				load -= low;
			}
			mutex.ReleaseMutex();
			return low;
		}

		public void Clear()
		{
			mutex.WaitOne();
			freeOffset = 0;
			load = 0;
			mutex.ReleaseMutex();
		}
	}
}
