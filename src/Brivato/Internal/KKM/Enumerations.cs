namespace Brivato.Internal.KKM
{
	/// <summary>
	/// States of the terminal link. Callers see the first ones (IDLE 0, COMPLETE 4, NOTREADY -1,
	/// STOP -2); the FR_ states, from 100 up, are the worker's own and read as NOTREADY.
	/// </summary>
	internal enum STATE
	{
		STATE_STOP = -2,
		STATE_NOTREADY = -1,
		STATE_IDLE = 0,
		STATE_AUTH = 1,
		STATE_PREAUTH = 2,
		STATE_DC4_PREAUTH = 3,
		STATE_COMPLETE = 4,
		STATE_FR_IDLE = 100,
		STATE_FR_AUTH = 101,
		STATE_FR_PREAUTH = 102,
		STATE_FR_DC4_PREAUTH = 103,
	}

	/// <summary>
	/// Result of the last operation as GetResult reports it: 3 approved, 2 declined, 1 failed.
	/// </summary>
	internal enum STATUS
	{
		STATUS_BUSY = 0,
		STATUS_HOSTERROR = 1,
		STATUS_HOSTDECLINE = 2,
		STATUS_HOSTAPPROVE = 3,
	}

	internal enum POSTHREAD_STATE
	{
		POSTHREAD_STATE_UNDEFINED,
		POSTHREAD_STATE_WORKING,
		POSTHREAD_STATE_REQUESTFORTERMINATE,
		POSTHREAD_STATE_TERMINATED,
	}

	internal enum LLP
	{
		LLP_STATE_CONNECT,
		LLP_STATE_RECEIVE,
		LLP_STATE_RECEIVE_STX,
		LLP_STATE_RECEIVE_LENGTH,
		LLP_STATE_RECEIVE_PACKET,
		LLP_STATE_RECEIVE_BCC,
	}

	/// <summary>
	/// PosLlp.Receive answers -3003 when the terminal ends the exchange with EOT.
	/// </summary>
	internal enum POSCTRL_ERROR
	{
		ERROR_SUCCESS = 0,
		ERROR_EOT = -3003,
	}

	internal static class PosConst
	{
		public const byte STX = 0x02;
		public const byte EOT = 0x04;
		public const byte ACK = 0x06;
		public const byte DC4 = 0x14;
	}
}
