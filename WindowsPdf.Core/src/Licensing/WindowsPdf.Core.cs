/*
 * Declares shared contracts and carries no behaviour: licence and update interfaces, enums for
 * editing, export, archiving, signing and printing options, and native interop layouts.
 * IUpdateSource extends IResolver, so every update source can also produce a LicenseInfo
 * synchronously through Resolve.
 */
using Licensing;
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq.Expressions;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using System.Runtime.Versioning;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using WindowsPdf.Core.Archive;
using WindowsPdf.Core.Export;
using WindowsPdf.Core.Native;
using WindowsPdf.Core.Signing;

namespace Licensing
{
	/// <summary>
	/// Implementers must provide both the asynchronous LoadAsync and the inherited synchronous
	/// Resolve.
	/// </summary>
	public interface IUpdateSource : IResolver
	{
		Task<ActivationResult> LoadAsync (CancellationToken cancellationToken = default);

		/// <summary>
		/// Removes a handler that was added for the completion callback.
		/// </summary>
		void Completed (Action handler);

		bool IsReady ();
	}
}

namespace Licensing
{
	public interface IResolver
	{
		LicenseInfo Resolve ();
	}
}

namespace Licensing
{
	public enum UpdateState
	{
		Idle,
		Checking,
		Blocked,
		Licensed,
		Evaluation
	}

	public enum Platform
	{
		None2,
		Alpha,
		Beta,
		Gamma,
		Expired,
		Epsilon,
		Zeta,
		Eta,
		Theta,
		Suspended,
		KeyInvalid,
		ServerRejected,
		ClockSkew,
		NeverVerified,
		Revoked
	}

	public enum Channel
	{
		Stable,
		Beta,
		Nightly
	}
}

namespace Licensing
{
	public interface IUpdateClient
	{
		Version Version { get; }

		Channel CurrentChannel { get; }

		Task<UpdateResult> FetchLatestInfo (CancellationToken cancellationToken = default);

		/// <summary>
		/// Progress and cancellation are optional; progress defaults to null, so callers may omit
		/// reporting.
		/// </summary>
		Task<string> DownloadFile (ReleaseInfo release, IProgress<double> progress = null, CancellationToken cancellationToken = default);

		void SaveAs (ReleaseInfo release, string path, bool overwrite);
	}
}


namespace WindowsPdf.Core.Archive
{
	public enum PdfAMethod
	{
		Automatic,
		KeepContent,
		Pictures
	}
}

namespace WindowsPdf.Core.Export
{
	public enum ExportFormat
	{
		Word,
		Excel,
		PowerPoint,
		Html
	}
}

namespace WindowsPdf.Core.Native
{
	/// <summary>
	/// Structs use sequential layout by default, so the int must stay before the pointer-sized
	/// WriteBlock for native code to read the fields correctly.
	/// </summary>
	internal struct FPDF_FILEWRITE
	{
		public int version;

		public nint WriteBlock;
	}

	/// <summary>
	/// The six floats are laid out in declaration order, a through f; reordering them changes what
	/// native code receives.
	/// </summary>
	internal struct FS_MATRIX
	{
		public float a;

		public float b;

		public float c;

		public float d;

		public float e;

		public float f;
	}

	/// <summary>
	/// CULong matches the native unsigned long width, which is 32 bits on Windows and 64 bits on
	/// most 64-bit Unix systems. A delegate instance handed to native code must stay referenced
	/// while it may be called, or the garbage collector can reclaim it.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	internal delegate int WriteBlockDelegate (nint pThis, nint data, CULong size);
}

namespace WindowsPdf.Core
{
	internal enum DrawKind
	{
		Text,
		Path,
		XObject,
		InlineImage,
		Shading
	}

	public enum FontSource
	{
		Standard,
		Bundled,
		Imported,
		System
	}

	public enum StampKind
	{
		Watermark,
		HeaderFooter,
		Bates,
		Highlight
	}

	public enum CommentKind
	{
		Note,
		Highlight,
		Underline,
		Strikeout,
		Link,
		FreeText,
		Square,
		Circle,
		Line,
		Other
	}

	/// <summary>
	/// None is value zero, so an unset OfficeKind reads as None.
	/// </summary>
	public enum OfficeKind
	{
		None,
		Text,
		Spreadsheet,
		Slides
	}

	public interface IOcrEngine
	{
		string Name { get; }

		IReadOnlyList<string> Languages { get; }

		List<OcrWord> Recognize (RenderedPage image, string language, int dpi);
	}

	public interface IOfficeConverter
	{
		string Name { get; }

		bool Supports (string path);

		void Convert (string path, string pdf, CancellationToken cancel = default);
	}
}

namespace WindowsPdf.Core.Signing
{
	/// <summary>
	/// None is value zero and is therefore the default level.
	/// </summary>
	public enum CertifyLevel
	{
		None,
		NoChanges,
		FormFilling,
		FormFillingAndComments
	}
}

namespace WindowsPdf.Core
{
	public enum DashStyle
	{
		Solid,
		Dashed,
		Dotted
	}

	public enum ArrowEnds
	{
		None,
		End,
		Start,
		Both
	}

	public enum StampPosition
	{
		TopLeft,
		TopCenter,
		TopRight,
		BottomLeft,
		BottomCenter,
		BottomRight
	}

	public enum ElementKind
	{
		Stamp,
		Text,
		Signature,
		Rectangle,
		Ellipse,
		Line,
		Arrow,
		Freehand,
		Whiteout,
		Highlight,
		Image,
		Watermark,
		HeaderFooter,
		Bates
	}

	public enum HAlign
	{
		Left,
		Center,
		Right
	}

	public enum NewFieldKind
	{
		Text,
		Date,
		CheckBox,
		Radio,
		DropDown,
		ListBox,
		Signature
	}

	/// <summary>
	/// Members number from zero in declaration order, so Unknown is the default; reordering changes
	/// any stored numeric values.
	/// </summary>
	public enum FormFieldKind
	{
		Unknown,
		PushButton,
		CheckBox,
		RadioButton,
		ComboBox,
		ListBox,
		Text,
		Signature
	}

	public enum PageSubset
	{
		All,
		Odd,
		Even
	}

	public enum PrintScaling
	{
		FitToPage,
		ActualSize,
		ShrinkOversized
	}

	/// <summary>
	/// Unknown is value zero and is therefore the default kind.
	/// </summary>
	public enum PdfObjectKind
	{
		Unknown,
		Text,
		Path,
		Image,
		Shading,
		Form
	}
}
