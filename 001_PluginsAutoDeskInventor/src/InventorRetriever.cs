using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Finkit.ManicTime.Common.Win32.COM;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;

namespace Plugins.AutoDeskInventor;

[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.NoCache)]
public class InventorRetriever : DocumentRetreiverBase
{
	protected override bool CheckForProcess(ApplicationInfo application)
	{
		// Matches the process name exactly with a culture-sensitive, case-sensitive comparison, so
		// a differently cased name is not treated as this application.
		return string.Equals(application.ProcessName, "Inventor", StringComparison.CurrentCulture);
	}

    public InventorRetriever()
	{
	}

	// COM error RPC_E_SERVERCALL_RETRYLATER.
	private const uint RPC_E_SERVERCALL_RETRYLATER = 0x8001010A;

	/// <summary>
	/// Reads the active document of the running Inventor instance via its
	/// COM API.
	/// Returns null when the active document has no file name.
	/// </summary>
	private DocumentInfo? GetDocumentInfoFromProcess()
	{
		dynamic inventor = null;
		dynamic activeDoc = null;
		try
		{
			inventor = MarshalEx.GetActiveObject("Inventor.Application");

			activeDoc = ReflectionDynamicWrapperExtension.AsDynamic(inventor).ActiveDocument;
			dynamic fullFileName = ReflectionDynamicWrapperExtension.AsDynamic(activeDoc).FullFileName;

			// Covers a document that has no file name, such as one not yet saved; no entry is
			// reported for it.
			if (string.IsNullOrEmpty(fullFileName))
				return null;

			return new DocumentInfo
			{
				DocumentGroupName = Path.GetFileName(fullFileName),
				DocumentName      = fullFileName,
				DocumentType      = "Inventor"
			};
		}
		finally
		{
			// Releases the document and application objects even when reading the document throws,
			// so the references are not held until finalization.
			if (activeDoc != null)
				Marshal.ReleaseComObject(activeDoc);
			if (inventor != null)
				Marshal.ReleaseComObject(inventor);
		}
	}

	private readonly Dictionary<string, DocumentInfo> documentInfoByHandle = new Dictionary<string, DocumentInfo>();

	/// <summary>
	/// Keeps the document read for each window; while Inventor is too busy to answer, the one
	/// kept for the window is returned.
	/// </summary>
	protected override DocumentInfo GetDocumentFromProcess(ApplicationInfo application)
	{
		string handle = application.WindowHandle.ToString();
		try
		{
			DocumentInfo documentInfo = GetDocumentInfoFromProcess();
			documentInfoByHandle[handle] = documentInfo;
			return documentInfo;
		}
		catch (COMException exception) when ((uint)exception.ErrorCode == RPC_E_SERVERCALL_RETRYLATER)
		{
			return documentInfoByHandle.GetValueOrDefault(handle);
		}
	}
}
