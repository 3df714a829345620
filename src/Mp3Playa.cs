/*
 * Static wrapper over the native mp3playa.dll player that holds a single instance handle, used by
 * the playing thread to init, feed and close playback.
 */
using System;
using System.Runtime.InteropServices;

namespace LastFMPPC
{
	class Mp3Playa
	{
		[DllImport("mp3playa.dll")]
		private static extern int mpInit();

		[DllImport("mp3playa.dll")]
		private static extern void mpClose(int instance);

		[DllImport("mp3playa.dll")]
		private static extern int mpEnqueue(int instance, byte[] buffer, int size);

		[DllImport("mp3playa.dll")]
		private static extern int mpVolume(int instance, int volume);

		/// <summary>
		/// Native player handle; 0 means not initialised, so Init is idempotent and Close resets
		/// it.
		/// </summary>
		static int instance = 0;

		public static void Init()
		{
			if (instance != 0)
			{
				return;
			}
			instance = mpInit();
			if (instance == 0)
			{
				throw new LastException("Mp3Playa.Init: error in native code!");
			}
		}

		public static void Close()
		{
			try
			{
				if (instance != 0)
				{
					mpClose(instance);
				}
				instance = 0;
			}
			catch (Exception e)
			{
				throw new LastException("Mp3Playa.Close: " + e.Message);
			}
		}

		/// <summary>
		/// Throws when not initialised or when the native enqueue returns 0, whereas Volume ignores
		/// calls made before Init.
		/// </summary>
		public static void Enqueue(byte[] buffer, int length)
		{
			if (instance == 0)
			{
				throw new LastException("Mp3playa.Enqueue: not inited!");
			}
			if (0 == mpEnqueue(instance, buffer, length))
			{
				throw new LastException("Mp3Playa.Enqueue: Could not enqueue stream!");
			}
		}

		public static void Volume(int volume)
		{
			if (instance == 0)
			{
				return;
			}
			try
			{
				mpVolume(instance, volume);
			}
			catch (Exception e)
			{
				throw new LastException("Mp3Playa.Volume: " + e.Message);
			}
		}
	}
}
