namespace zaTelnet
{
	/// <summary>
	/// States of VT100.Parsing: plain data, after IAC, waiting for an option, inside SB.
	/// </summary>
	public enum MainParserState
	{
		MAIN,
		IAC,
		OPTIONS,
		SUB
	}

	/// <summary>
	/// Telnet commands, RFC 854.
	/// </summary>
	public enum TelnetCommands : byte
	{
		SE = 240,
		NOP,
		DM,
		BRK,
		IP,
		AO,
		AYT,
		EC,
		EL,
		GA,
		SB,
		WILL,
		WONT,
		DO,
		DONT,
		IAC
	}

	/// <summary>
	/// Telnet options that VT100 answers.
	/// </summary>
	public enum TelnetOptions : byte
	{
		ECHO = 1,
		SGA = 3,
		TYPE = 24,
		NAWS = 31,
		EXOPL = 255
	}
}
