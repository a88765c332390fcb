using System;
using System.Collections.Generic;

namespace ValvoVia.Sockets.SSH2
{
	/// <summary>
	/// The set of prompts a user-authentication method asks the user to answer: a title, a message and the input
	/// boxes in order. The answers come back, in the same order, through IChSSH2.CheckUserInputForUserAuth.
	/// </summary>
	public class IChUserInputPrompts
	{
		public class IChPrompt
		{
			public string Label { get; init; } = string.Empty;
			public bool IsEcho { get; init; }
			public string DefaultText { get; init; }
			public string Description { get; init; }
			public string Watermark { get; init; }

			// A passphrase box carries the server's host key, so that a saved answer can be bound to this server; a private
			// key's passphrase box carries the key file's name and, in place of the host key, the key's public key blob.
			public bool IsPassphrase { get; init; }
			public byte[] HostKeyBlob { get; init; }
			public bool AllowAutoFill { get; init; }
			public string KeyFileName { get; init; }
		}

		public string Title { get; }
		public string Message { get; }
		public bool CanCancel { get; }

		public List<IChPrompt> Prompts { get; } = new List<IChPrompt>();

		public IChUserInputPrompts(string strTitle, string strMessage, bool bCanCancel)
		{
			Title = strTitle ?? string.Empty;
			Message = strMessage ?? string.Empty;
			CanCancel = bCanCancel;
		}

		public void AddTextBox(string strLabel, bool bEcho, string strDefaultText, string strDescription, string strWatermark)
		{
			Prompts.Add(new IChPrompt() { Label = strLabel, IsEcho = bEcho, DefaultText = strDefaultText, Description = strDescription, Watermark = strWatermark });
		}

		public void AddSSHUserAuthPassphraseBox(string strLabel, byte[] ARR_btHostKeyBlob, bool bAllowAutoFill, string strKeyFileName = null)
		{
			Prompts.Add(new IChPrompt() { Label = strLabel, IsPassphrase = true, HostKeyBlob = ARR_btHostKeyBlob, AllowAutoFill = bAllowAutoFill, KeyFileName = strKeyFileName });
		}
	}
}
