namespace RemoteViewing.Vnc
{
	/// <summary>
	/// Numbers follow the RFB security types: 1 none, 2 password.
	/// </summary>
	public enum AuthenticationMethod
	{
		None     = 1,
		Password = 2
	}

	public enum VncFailureReason
	{
		Unknown,
		WrongKindOfServer,
		UnsupportedProtocolVersion,
		ServerOfferedNoAuthenticationMethods,
		NoSupportedAuthenticationMethods,
		PasswordRequired,
		AuthenticationFailed,
		UnsupportedPixelFormat,
		NetworkError,
		SanityCheckFailed,
		UnrecognizedProtocolElement,
	}


	enum VncEncoding
	{
		Raw           = 0,
		CopyRect      = 1,
		Hextile       = 5,
		Zlib          = 6,
		JPeg          = 0x00000397,

		/// <summary>
		/// Pseudo-encoding numbers are negative; unchecked lets the hex literal wrap into int.
		/// </summary>
		PseudoCursor      = unchecked ((int) 0xFFFFFF11),
		PseudoDesktopSize = unchecked ((int) 0xFFFFFF21)
	}
}
