/*
 * Handles JSON commands that arrive on one WebSocket connection: each handler receives the parsed
 * request, validates its fields in order, performs Win32 window or audio work, and answers with a
 * JObject carrying "command", "status" and either results or a "message", passed to Send together
 * with the original request. The window commands locate targets by title, either by exact
 * substring over all top-level windows or by a longest-common-subsequence score over visible ones,
 * then change z-order, transparency, frame styles or the window region. The installation query
 * checks a client key against a stored SHA-256 digest before hashing the listed install files.
 * Audio capture is started and stopped per connection under _systemAudioLock: start parses, opens
 * any file writer and starts capture while holding the lock, and stop snapshots and clears the
 * state under the lock before tearing it down outside.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebSocketSharp;
using WebSocketSharp.Server;
using PIA.SpMikeCtrl;
using CyteRaVirtualChannels;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Windows.Forms;
using static RawInput.Win32;
using System.IO;
using System.Security.Cryptography;
using System.Reflection;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using Concentus;
using Concentus.Enums;
using Concentus.Oggfile;
using System.Timers;
using OggVorbisEncoder;
using OggVorbisEncoder.Setup;
using Encoding = System.Text.Encoding;

namespace SelmeRel
{
	/// <summary>Hosts the SelmeRel command endpoint served over WebSocket.</summary>
	public partial class HIDServerCommands : WebSocketBehavior
	{
		/// <summary>
		/// Style bits cleared from GWL_STYLE by SetWindowShape; WS_CAPTION is the union of the
		/// border and dialog-frame bits, so clearing it clears both of those as well.
		/// </summary>
		const int WS_BORDER = 0x00800000;
		const int WS_DLGFRAME = 0x00400000;
		const int WS_CAPTION = WS_BORDER | WS_DLGFRAME;
		const int WS_SYSMENU = 0x00080000;
		const int WS_THICKFRAME = 0x00040000;
		const int WS_MINIMIZE = 0x20000000;
		const int WS_MAXIMIZEBOX = 0x00010000;
		/// <summary>
		/// Negative indices that GetWindowLong and SetWindowLong take to reach the normal and the
		/// extended style word of a window.
		/// </summary>
		const int GWL_STYLE   = -16;
		const int GWL_EXSTYLE = -20;
		const int WS_EX_DLGMODALFRAME = 0x00000001;
		/// <summary>
		/// WS_EX_LAYERED must be present in the extended style before SetLayeredWindowAttributes
		/// with LWA_ALPHA changes how the window is drawn.
		/// </summary>
		const int WS_EX_LAYERED = 0x00080000;
		const int LWA_ALPHA = 0x00000002;
		const int LWA_COLORKEY = 0x00000001;
		const uint MF_BYPOSITION = 0x00000400;
		const uint MF_REMOVE = 0x00001000;

	#region Audio streaming state

		// System-audio capture state for this WebSocket connection.  Each
		// accepted connection gets its own HIDServerCommands instance, so
		// these per-instance fields are per-connection state, guarded by
		// _systemAudioLock.
		private SystemAudioCapture _systemAudioCapture;
		private string _systemAudioDestination;   // "stream" | "file" | null
		private string _systemAudioFile;          // path when destination="file"
		private Stream _systemAudioFileStream;
		private IMonoAudioWriter _systemAudioFileWriter;
		private string _systemAudioFileFormat;    // "wav" | "ogg" | "opus" | "pcm" when destination="file"
		// Running count of captured frames.
		private long _streamFrameCount;

		// Sample-rate bounds and defaults.
		private const int MinSampleRate     = 8000;
		private const int MaxSampleRate     = 192000;
		private const int DefaultSampleRate = 16000;
		private const int DefaultChannels   = 1;

		// Streaming format names.
		private const string FormatS16le  = "s16le";
		private const string FormatF32le  = "f32le";
		private const string FormatOpus   = "opus";

		// "destination" values: where the captured PCM goes.
		private const string DestinationStream = "stream";
		private const string DestinationFile   = "file";

		// File formats for destination="file".
		private const string FileFormatWav  = "wav";
		private const string FileFormatOgg  = "ogg";
		private const string FileFormatOpus = "opus";
		private const string FileFormatPcm  = "pcm";

		// Default streaming format when the client omits the `format` field.
		private const string DefaultFormat = FormatS16le;

		// Default destination when the client omits the `destination` field.
		private const string DefaultDestination = DestinationStream;

		// Default file format when `destination="file"` and `fileFormat` is
		// not specified.
		private const string DefaultFileFormat = FileFormatWav;

		// Log one per-frame trace line every this many frames.
		private const int LogTraceSampleEvery = 100;

		// Maximum bytes of payload shown in the hex preview of a trace line.
		private const int BinaryPreviewBytes = 8;

	#endregion

		// Layers
		private Boolean isReadingFromBinaryFile = false;
		private BinaryReader binaryFileReader;
		private Stream binaryFileReadStream;
		private int binaryFileReadChunkSize;
		private long binaryFileReadLength;

		/// <summary>Binary file writer for the content.</summary>
		private BinaryWriter binaryFileWriter;

		/// <summary>
		/// Grab a file as stream for writing.
		/// </summary>
		private Stream binaryFileWriteStream;

		const int LAYER_HEADER_SIZE = 16;
		bool hasLayerInProgress = false;
		long layerHeaderPos;

		WebSocket connectionToClientTerminal;
		VirtualChannelBridge m_bridge = null;
		UInt32 dwDataCounted = 0;

		// List of HID devices connected to this server.
		HashSet<KeyValuePair<IntPtr, DeviceInfoHID> > connectionsToHID = new HashSet<KeyValuePair<IntPtr, DeviceInfoHID> >();

		/// <summary>
		/// Every command handler shown here (AlwaysOnTop, SwitchToWindow, SetWindowShape,
		/// GetInstallationInfo, the audio start and stop) has this shape, so it can be stored in
		/// CommandHandlerDict under a string key.
		/// </summary>
		public delegate void CommandHandler(JObject json);

		
		protected Dictionary<string, CommandHandler> CommandHandlerDict = null;
		protected Dictionary<string, Boolean> RedirectedByDefault = null;

		/// <summary>Commands that may be redirected to the connected desktop session.</summary>
		protected Dictionary<string, Boolean> isDesktopSessionCommand = null;

		/// <summary>Commands that may be redirected to the connected HID session.</summary>
		protected Dictionary<string, Boolean> isHidSessionCommand = null;

		private string origin;

		private DateTime connectionTime;

		/// <summary>
		/// Static, so one value is shared by every connection instance, unlike the per-instance
		/// fields around it.
		/// </summary>
		public static int connectionCounter;

		private long _sentFrames;
		private long _sendFailures;
		private long _lastSendTicks;
		private long _lastReceiveTicks;
		private long _openCompletedTicks;

		[DllImport("User32.dll", SetLastError = true)]
		static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, WindowPosFlags uFlags);

		[DllImport("User32.dll", SetLastError = true)]
		static extern IntPtr FindWindow(String lpClassName, String lpWindowName);

		[DllImport("user32.dll")]
		public static extern void SwitchToThisWindow(IntPtr hWnd, bool turnon);

		[DllImport("kernel32.dll")]
		private static extern uint GetCurrentThreadId();

		[DllImport("user32.dll")]
		private static extern IntPtr GetForegroundWindow();

		[DllImport("user32.dll")]
		private static extern uint GetWindowThreadProcessId(IntPtr hWnd, IntPtr ProcessId);

		[DllImport("user32.dll")]
		private static extern bool AttachThreadInput(uint idAttach, uint idAttachTo,
			bool fAttach);

		[DllImport("user32.dll", CharSet = CharSet.Unicode)]
		private static extern int GetWindowText(IntPtr hWnd, StringBuilder strText, int maxCount);

		[DllImport("user32.dll", CharSet = CharSet.Unicode)]
		private static extern int GetWindowTextLength(IntPtr hWnd);

		[DllImport("user32.dll")]
		private static extern bool EnumWindows(EnumWindowsProc enumProc, IntPtr lParam);

		[DllImport("user32.dll")]
		private static extern bool ShowWindow(IntPtr hWnd, ShowWindowCommands nCmdShow);

		[DllImport("user32")]
		private static extern bool AnimateWindow(IntPtr hwnd, int time, AnimateWindowFlags flags);

		[DllImport("user32.dll")]
		private static extern IntPtr GetParent(IntPtr hWnd);

		[DllImport("user32.dll")]
		private static extern bool IsWindowVisible(IntPtr hWnd);

		[DllImport("user32.dll")]
		private static extern int SetActiveWindow(IntPtr hWnd);

		[DllImport("User32")]
		public static extern int SetForegroundWindow(IntPtr hwnd);

		[DllImport("user32.dll")]
		private static extern int SetWindowRgn(IntPtr hWnd, IntPtr hRgn, bool bRedraw);

		[DllImport("user32.dll")]
		private static extern bool SetLayeredWindowAttributes(IntPtr hwnd, uint crKey, byte bAlpha, uint dwFlags);

		[DllImport("user32.dll")]
		private static extern int GetWindowRgn(IntPtr hWnd, ref IntPtr hRgn);

		[DllImport("gdi32.dll")]
		private static extern IntPtr CreateRectRgn(int x1, int y1, int x2, int y2);

		[DllImport("gdi32.dll")]
		private static extern IntPtr CreateRoundRectRgn(int x1, int y1, int x2, int y2, int w, int h);

		[DllImport("gdi32.dll")]
		private static extern IntPtr CreateEllipticRgn(int x1, int y1, int x2, int y2);

		[DllImport("gdi32.dll")]
		private static extern bool DeleteObject(IntPtr ho);

		[DllImport("kernel32.dll", SetLastError = false)]
		private static extern void Sleep(int milliseconds);

		[DllImport("USER32.DLL")]
		public static extern int GetWindowLong(IntPtr hWnd, int nIndex);

		[DllImport("USER32.DLL")]
		public static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

		/// <summary>
		/// Put the target window on top of all other windows
		/// </summary>
		/// <param name="o"></param>
		protected void AlwaysOnTop(JObject o) {
			// The command name goes into every reply, error or not, so the client can tell which
			// request a reply answers.
			JObject ret = new JObject();

			ret["command"] = "AlwaysOnTop";

			// Check for the presence and coherence of the title field
			// The title field is mandatory...for the moment
			if(o.ContainsKey("title")) {
				if(o["title"].Type != JTokenType.String) {
					ret["status"] = "error";
					ret["message"] = "The title must be a string";
					Send(ret, o);
					return;
				}
			}
			else {
				ret["status"] = "error";
				ret["message"] = "Missing title field";
				Send(ret, o);
				return;
			}

			// Check for optional control parameters (opacity: a percentage value)
			byte alpha = 0;

			// alpha stays 0 when opacity is absent, and a 0 alpha skips the layered-window step
			// further down; an opacity of exactly 0.0 also produces alpha 0 and therefore leaves
			// transparency as it was.
			if(o.ContainsKey("opacity")) {
				// Only a JSON float passes this check, so an integer literal such as 1 is rejected
				// and a client must send 1.0.
				if(o["opacity"].Type == JTokenType.Float) {
					double dopacity = (double)o["opacity"];
					if(dopacity < 0.0 || dopacity > 1.0) {
						ret["status"] = "error";
						ret["message"] = "out of the range 0 < opacity <= 1";
						Send(ret, o);
						return;
					}
					// Example: opacity 0.5 gives 255 * 0.5 = 127.5, which the byte cast truncates
					// to 127; 1.0 gives 255, fully opaque.
					alpha = (byte)(255 * (double)o["opacity"]);
				}
				else {
					ret["status"] = "error";
					ret["message"] = "opacity should be a floating point number";
					Send(ret, o);
					return;
				}
			}

			string titleText = o["title"].ToString();
			// The match is a case-sensitive substring test over every top-level window, hidden
			// ones included; an empty title matches every window and so ends in the
			// multiple-windows error.
			List<IntPtr> windowHandles = FindWindowsWithText(titleText);

			if(windowHandles.Count==0) {
				ret["status"] = "error";
				ret["message"] = "Window not found with the given text";
				ret["title"] = titleText;
				Send(ret, o);
				return;
			}

			// Exactly one match is required here, unlike SwitchToWindow, so a title fragment
			// shared by two windows is refused instead of picking one.
			if(windowHandles.Count > 1) {
				ret["status"] = "error";
				ret["message"] = "Multiple windows have the given string in its title";
				ret["title"] = titleText;
				Send(ret, o);
				return;
			}

			IntPtr foundHWND = windowHandles[0];

			if(foundHWND == IntPtr.Zero) {
				ret["status"] = "error";
				ret["message"] = "System error, null window handle retrieved";
				ret["title"] = titleText;
				return;
			}

			// enable is only checked once the title has resolved to a single window, so a request
			// with a bad title reports the title error first.
			if(!o.ContainsKey("enable")) {
				ret["status"] = "error";
				ret["message"] = "enable field not specified (true/false) ";
				ret["title"] = titleText;
				Send(ret, o);
				return;
			}

			if(o["enable"].Type != JTokenType.Boolean) {
				ret["status"] = "error";
				ret["message"] = "enable field must be a boolean value (true/false) ";
				ret["title"] = titleText;
				Send(ret, o);
				return;
			}

			if((Boolean)o["enable"] == true) {
				// IntPtr(-1) is HWND_TOPMOST and IntPtr(-2) is HWND_NOTOPMOST; SWP_NOMOVE and
				// SWP_NOSIZE make the zero position and size ignored, so only the z-order changes.
				SetWindowPos(foundHWND, new IntPtr(-1), 0, 0, 0, 0, WindowPosFlags.SWP_NOMOVE | WindowPosFlags.SWP_NOSIZE);
			}
			else {
				SetWindowPos(foundHWND, new IntPtr(-2), 0, 0, 0, 0, WindowPosFlags.SWP_NOMOVE | WindowPosFlags.SWP_NOSIZE);
			}

			if(alpha > 0) {
				// OR-ing WS_EX_LAYERED into the current extended style keeps every other bit; the
				// layered bit stays set after this command, including when a later call passes
				// enable=false.
				int wl = GetWindowLong(foundHWND, GWL_EXSTYLE);
				SetWindowLong(foundHWND, GWL_EXSTYLE, wl | WS_EX_LAYERED);
				SetLayeredWindowAttributes(foundHWND, 0, alpha, LWA_ALPHA);
			}

			// The reply reports the matched window's full title, not the fragment the client sent.
			ret["title"] = GetWindowText(foundHWND);
			ret["enabled"] = o["enable"];
			ret["status"] = "done";
			Send(ret, o);
		}

		/// <summary>
		/// Bring the target window to the front
		/// </summary>
		/// <param name="o"></param>
		protected void SwitchToWindow(JObject o) {
			JObject ret = new JObject();

			ret["command"] = "SwitchToWindow";

			// Check for the presence and coherence of the title field
			// The title field is mandatory...for the moment
			if(o.ContainsKey("title")) {
				if(o["title"].Type != JTokenType.String) {
					ret["status"] = "error";
					ret["message"] = "The title must be a string";
					Send(ret, o);
					return;
				}
			}
			else {
				ret["status"] = "error";
				ret["message"] = "Missing title field";
				Send(ret, o);
				return;
			}
			string titleText = o["title"].ToString();

			// FuzzyWindowSearch returns IntPtr.Zero only when no visible top-level window shares a
			// single character with the title, since a score must exceed the starting best of 0 to
			// be selected.
			IntPtr foundHWND = FuzzyWindowSearch(titleText);
			if(foundHWND != IntPtr.Zero) {
				SetForegroundWindow(foundHWND);
				SwitchToThisWindow(foundHWND, true);
				ret["title"] = GetWindowText(foundHWND);
				ret["status"] = "done";
			}
			else {
				ret["status"] = "error";
				ret["message"] = "No window matches the title";
			}

			Send(ret, o);
		}

		/// <summary>
		/// Get the text of an active window
		/// </summary>		
		public static string GetWindowText(IntPtr hWnd) {
			// The length excludes the terminating null, hence the size + 1 buffer; windows with no
			// title, or whose length query returns 0, give an empty string.
			var size = GetWindowTextLength(hWnd);
			if(size > 0) {
				var builder = new StringBuilder(size + 1);
				GetWindowText(hWnd, builder, builder.Capacity);
				return builder.ToString();
			}
			return String.Empty;
		}
		/// <summary>
		/// Make a list of windows handle provided by a filter
		/// </summary>	
		public static List<IntPtr> FindWindows(EnumWindowsProc filter) {
			List<IntPtr> windows = new List<IntPtr>();

			// The callback returns true so enumeration continues across all top-level windows; the
			// filter alone decides inclusion, and the list captured by the closure is filled
			// before EnumWindows returns.
			EnumWindows(delegate (IntPtr wnd, IntPtr param) {
				if(filter(wnd, param)) {

					windows.Add(wnd);
				}

				return true;
			}, IntPtr.Zero);

			return windows;
		}

		/// <summary>
		/// Make a list of windows handle that contain the titteText string
		/// </summary>	
		public List<IntPtr> FindWindowsWithText(string titleText) {
			return FindWindows(delegate (IntPtr hWnd, IntPtr param) {
				// String.Contains is ordinal and case-sensitive, so "notepad" does not match a
				// title containing "Notepad".
				return GetWindowText(hWnd).Contains(titleText);
			});
		}

		/// <summary>
		/// Get the list of the window handles opened with no window parents. 
		/// Exclude hidden windows. 
		/// </summary>	
		public List<IntPtr> ListTopWindows() {
			return FindWindows(delegate (IntPtr hWnd, IntPtr param) {
				// The visibility test drops hidden windows, so FuzzyWindowSearch never picks a
				// hidden window, while FindWindowsWithText, which does not go through this filter,
				// can.
				if(GetParent(hWnd) == IntPtr.Zero && IsWindowVisible(hWnd)) {
					return true;
				}
				return false;
			});
		}

		/// <summary>
		/// Find the window, among those that are opened, whose title text most resembles 
		/// the one provided as argument. 
		/// </summary>		
		public IntPtr FuzzyWindowSearch(string titleText) {
			// Each candidate is scored by the length of the longest common subsequence between the
			// request and its title, case-sensitive. Example: "Notepad" scores 7 against "Untitled
			// - Notepad" and 1 against "Paint"; the strictly higher score wins, and the first
			// window to reach a score keeps it unless a later one ties with a shorter title.
			int best_so_far = 0;
			string selected_title_text = null;
			IntPtr selected_wnd = IntPtr.Zero;

			foreach(IntPtr wnd in ListTopWindows()) {
				string ct = GetWindowText(wnd);
				int score = LCS_len(titleText, ct);
				if(score>best_so_far) {
					best_so_far = score;
					selected_title_text = ct;
					selected_wnd = wnd;
				}
				else if(score == best_so_far && selected_title_text != null && selected_title_text.Length>ct.Length) {
					// In case of tie, we retain the window whose name is the shortest.
					selected_title_text = ct;
					selected_wnd = wnd;
				}
			}
			return selected_wnd;
		}

		private static int LCS_len(String s1, String s2) {
			// The table has (m+1) x (n+1) entries, and the recursion can go m+n calls deep, so
			// very long titles cost both memory and stack.
			int[,] mem = new int[s1.Length + 1, s2.Length + 1];
			return LCS_len(s1, s2, s1.Length, s2.Length, mem);
		}

		// mem holds the length plus one, so a length of 0 is cached too; 0 means not computed.
		private static int LCS_len(String s1, String s2, int m, int n, int[,] mem) {
			if(mem[m, n] != 0)
				return mem[m, n] - 1;

			int result;
			// Example: "ab" against "b" has equal last characters, so the result is 1 + LCS("a",
			// "") = 1 + 0 = 1.
			if(m == 0 || n == 0) result = 0;
			else if(s1[m - 1] == s2[n - 1])
				result = 1 + LCS_len(s1, s2, m - 1, n - 1, mem);
			else {
			// When the last characters differ, one character is dropped from either string and the
			// larger result kept. Example: "ab" against "ba" gives max(LCS("a","ba") = 1,
			// LCS("ab","b") = 1) = 1.
			int len1 = LCS_len(s1, s2, m - 1, n    , mem);
			int len2 = LCS_len(s1, s2, m   , n - 1, mem);
			result = Math.Max(len1, len2);
			}
			mem[m, n] = result + 1;
			return result;
		}


		// Messing up with shapes ...
		/// <summary>
		/// Build a new shape and (optionally) paint the shape's background with provided color/opacity. 
		/// </summary>
		/// <param name="o"></param>
		private void SetWindowShape(JObject o) {
			// Checks run in the order title, unique window, opacity, region, and the first failing
			// check sends its own error and stops, so later fields are not examined.
			JObject ret = new JObject();
			ret["command"] = "SetWindowShape";

			if(o.ContainsKey("title")) {
				if(o["title"].Type != JTokenType.String) {
					ret["status"] = "error";
					ret["message"] = "The title must be a string";
					Send(ret, o);
					return;
				}
			}
			else {
				ret["status"] = "error";
				ret["message"] = "Missing title field";
				Send(ret, o);
				return;
			}

			string titleText = o["title"].ToString();
			List<IntPtr> windowHandles = FindWindowsWithText(titleText);

			if(windowHandles.Count==0) {
				ret["status"] = "error";
				ret["message"] = "Window not found with the given text";
				ret["title"] = titleText;
				Send(ret, o);
				return;
			}

			if(windowHandles.Count > 1) {
				ret["status"] = "error";
				ret["message"] = "Multiple windows have the given string in its title";
				ret["title"] = titleText;
				Send(ret, o);
				return;
			}

			IntPtr foundHWND = windowHandles[0];

			if(foundHWND == IntPtr.Zero) {
				ret["status"] = "error";
				ret["message"] = "System error, null window handle retrieved";
				ret["title"] = titleText;
				Send(ret, o);
				return;
			}

			byte alpha = 0;
			if(o.ContainsKey("opacity")) {
				if(o["opacity"].Type == JTokenType.Float) {
					double dopacity = (double)o["opacity"];
					if(dopacity < 0 || dopacity > 1) {
						ret["status"] = "error";
						ret["message"] = "out of the range 0 < opacity <= 1";
						Send(ret, o);
						return;
					}
					alpha = (byte)(255 * (double)o["opacity"]);
				}
				else {
					ret["status"] = "error";
					ret["message"] = "opacity should be a floating point number";
					Send(ret, o);
					return;
				}
			}

			// Check for the presence of a region, and check its consitency
			if(!o.ContainsKey("region")) {
				ret["status"] = "error";
				ret["message"] = "Missing field 'region'";
				Send(ret, o);
				return;
			}

			if(o["region"].Type != JTokenType.Object) {
				ret["status"] = "error";
				ret["message"] = "Field region must be an object";
				Send(ret, o);
				return;
			}

			if(!checkRegion((JObject)o["region"])) {
				ret["status"] = "error";
				ret["message"] = "Region is not correctly described";
				Send(ret, o);
				return;
			}

			// makeRegion has already been given a region that passed checkRegion; the returned
			// JObject carries the GDI region handle as an Int64 under "handle".
			JObject userRGN = makeRegion((JObject)o["region"]);
			
			int wl = GetWindowLong(foundHWND, GWL_STYLE);
			// Clearing the caption, border, sizing-frame, system-menu, minimize and maximize bits
			// leaves a frameless window, so the custom region is not clipped around a title bar;
			// the original word is kept in wl for the reply.
			SetWindowLong(foundHWND, GWL_STYLE, wl & ~(WS_BORDER | WS_DLGFRAME | WS_CAPTION | WS_THICKFRAME | WS_MINIMIZE | WS_MAXIMIZEBOX | WS_SYSMENU));

			int wle = GetWindowLong(foundHWND, GWL_EXSTYLE);
			// The window is made layered whether or not opacity was given, so the alpha step below
			// can take effect when it is.
			SetWindowLong(foundHWND, GWL_EXSTYLE, wle | WS_EX_LAYERED);

			// SWP_DRAWFRAME makes Windows recompute and redraw the non-client area after the style
			// change; without SWP_NOZORDER the zero insert-after handle also raises the window to
			// the top of the z-order.
			SetWindowPos(foundHWND, IntPtr.Zero, 0, 0, 0, 0,
					WindowPosFlags.SWP_DRAWFRAME |
					WindowPosFlags.SWP_NOMOVE |
					WindowPosFlags.SWP_NOSIZE);

			// These are the style words read before the change, so the reply holds the values
			// needed to put the frame back.
			ret["WL_STYLE"] = wl;
			ret["WL_EXSTYLE"] = wle;


			// Apply the optional opacity setting
			if(alpha > 0) {
				SetLayeredWindowAttributes(foundHWND, 0, alpha, LWA_ALPHA);
			}

			// For shape "null" the handle is zero, and SetWindowRgn with a zero region removes any
			// window region, returning the window to its full rectangle.
			IntPtr _hRgn = (IntPtr)(Int64)userRGN["handle"];

			// Apply the shape
			SetWindowRgn(foundHWND, _hRgn, true);
				
			destroyRgn(userRGN);
			ret["status"] = "done";
			Send(ret, o);
		}
		private Boolean checkRegion(JObject o) {
			// Shapes and their required integer fields: "rect" and "elliptic" need x1, y1, x2, y2;
			// "round-rect" also needs w and h; "null" needs none; any other shape, or a JSON float
			// in a coordinate, is rejected.
			if(!o.ContainsKey("shape") || o["shape"].Type != JTokenType.String)
				return false;

			switch((string)o["shape"]) {
			case "round-rect":
				if(o.ContainsKey("w") && o["w"].Type == JTokenType.Integer &&
						o.ContainsKey("h") && o["h"].Type == JTokenType.Integer &&
						o.ContainsKey("x1") && o["x1"].Type == JTokenType.Integer &&
						o.ContainsKey("y1") && o["y1"].Type == JTokenType.Integer &&
						o.ContainsKey("x2") && o["x2"].Type == JTokenType.Integer &&
						o.ContainsKey("y2") && o["y2"].Type == JTokenType.Integer)
					return true;
				break;
			case "rect":
			case "elliptic":
				if(o.ContainsKey("x1") && o["x1"].Type == JTokenType.Integer && 
						o.ContainsKey("y1") && o["y1"].Type == JTokenType.Integer && 
						o.ContainsKey("x2") && o["x2"].Type == JTokenType.Integer && 
						o.ContainsKey("y2") && o["y2"].Type == JTokenType.Integer )
					return true;
				break;
			case "null":
				return true;
			default:
                break;
			}
			return false;
		}

		private JObject makeRegion(JObject o) {
			JObject ret = new JObject();

			switch((string)o["shape"]) {
			case "rect":
				// Region coordinates are relative to the window's upper-left corner, and the int
				// casts rely on checkRegion having confirmed each field is present and an integer.
				ret["handle"] = (Int64)CreateRectRgn(
										(int)o["x1"],
										(int)o["y1"],
										(int)o["x2"],
										(int)o["y2"]);
				break;
			case "round-rect":
				// The last two arguments are the width and height of the ellipse used for the
				// corners; for example w = h = 20 gives corners rounded with a radius of 10.
				ret["handle"] = (Int64)CreateRoundRectRgn(
										(int)o["x1"],
										(int)o["y1"],
										(int)o["x2"],
										(int)o["y2"],
										(int)o["w"],
										(int)o["h"]);
				break;
			case "elliptic":
				ret["handle"] = (Int64)CreateEllipticRgn(
										(int)o["x1"],
										(int)o["y1"],
										(int)o["x2"],
										(int)o["y2"]);
				break;
			case "null":
				ret["handle"] = (Int64)IntPtr.Zero;
				break;
			// Not reached for input that passed checkRegion; any other shape name gets a zero
			// handle, the same as "null".
			default:
				ret["handle"] = (Int64)IntPtr.Zero;
				break;
			}
			return ret;
		}

		/// <summary>
		/// Walks nested "members" arrays depth first, so children are visited before their parent;
		/// objects built by makeRegion carry no members, so only their top-level handle is looked
		/// at.
		/// </summary>
		private void destroyRgn(JObject rgn) {

			// Destroy the individual members first
			if(rgn.ContainsKey("members") && rgn["members"].Type == JTokenType.Array) {
				foreach(JObject current in ((JArray)rgn["members"])) {
					destroyRgn(current);
				}
			}
			if(rgn.ContainsKey("handle") && rgn["handle"].Type == JTokenType.Integer) {
				IntPtr h = (IntPtr)((Int64)rgn["handle"]);
			}
		}


		/// <summary>
		/// Compute the MD5 of a file
		/// </summary>
		/// <param name="filename">The file's path</param>
		/// <returns>The file's MD5 in base64 encoding</returns>
		private static string CalculateMD5(string filename) {
			// Reads the whole file through the stream and returns the 16-byte digest as a
			// 24-character base64 string.
			using(var md5 = MD5.Create()) {
				using(var stream = File.OpenRead(filename)) {
					var hash = md5.ComputeHash(stream);
					return Convert.ToBase64String(hash);
				}
			}
		}

		/// <summary>
		/// The key is base64(SHA-1(ASCII(base64 MD5 of the file + SALT))), using the SHA-1 instance
		/// named md5; any change to the file's bytes changes the key, and the salt ties the key to
		/// this constant.
		/// </summary>
		protected static string GetIntegrityKey(string filename) {

			const string SALT = "<integrity-salt>";

			using(var md5 = SHA1.Create()) {
				var hash = md5.ComputeHash(Encoding.ASCII.GetBytes(CalculateMD5(filename) + SALT));
				string resp = Convert.ToBase64String(hash);
				return resp;
			}
		}

		private void GetInstallationInfo(JObject o) {
			JObject ret = new JObject();
			JArray fileslist = new JArray();

			// Paths are relative to the installation directory, with some entries in a subfolder.
			string[] listOfFiles= new string[] {
				"SelmeRel.exe",
				"Newtonsoft.Json.dll",
				"NAudio.Core.dll",
				"NAudio.Wasapi.dll",
				"Concentus.dll",
				"Concentus.Oggfile.dll",
				"System.Memory.dll",
				"System.Buffers.dll",
				"System.Numerics.Vectors.dll",
				"System.Runtime.CompilerServices.Unsafe.dll",
				"PIA.SpMikeCtrl.dll",
				"Philips.SpeechMike\\Philips.SpeechMike.manifest",
				"Philips.SpeechMike\\SpMikeCtrl.dll", 
				"Philips.SpeechMike\\XPSPLOG.dll", 
				"OggVorbisEncoder.dll", 
				"CyteRaVCServer.exe",
				"CyteRaVC-Plugin.dll"
			};

			string installationDir = Program.getInstallationDir();

			// Here basic check to verify that the caller knows the secret key.
			using(var sha = System.Security.Cryptography.SHA256.Create()) {
				// The key's text is hashed with SHA-256 and rendered as lowercase hex without
				// dashes before comparison; a mismatch closes the whole session and sends no
				// reply.
				string hashOfClient = BitConverter.ToString(sha.ComputeHash(Encoding.ASCII.GetBytes(((object)o["key"]).ToString()))).Replace("-", "").ToLower();
				if(hashOfClient != "<installation-key-sha256>") {
					Trace.WriteLine("Connection " + connectionID + " attempt to GetInstallationInfo failed.");
					Sessions.CloseSession(ID);
					return;
				}
			}

			ret["currentVersion"] = Application.ProductName+"-"+Application.ProductVersion;

			foreach(string s in listOfFiles) {
					// GetFullPath resolves any ".." segments, so the StartsWith test skips entries
					// that would resolve outside the installation directory.
					String filename = Path.GetFullPath(installationDir + "\\" + s);
					if(!filename.StartsWith(installationDir))
						continue;
				JObject fileEntry = new JObject();

				fileEntry["file"] = s;

				// A present file gets its integrity key; if hashing throws, for example on a
				// locked file, the entry is sent with no key field at all, while an absent file
				// gets the placeholder text.
				if(File.Exists(filename)) {
					try {
						fileEntry["key"] = GetIntegrityKey(filename);
					}
					catch(Exception) {

					}
				}
				else {
					fileEntry["key"] = "<missing file>";
				}
				fileslist.Add(fileEntry);
			}

			ret["files"] = fileslist;

			// Save the session's version
			try {
				// FileMode.Create truncates any earlier version.json; BinaryWriter.Write(char[])
				// writes the characters without a length prefix, so the file holds plain JSON
				// text. It is written before "command" is added, so the saved copy lacks that
				// field, and write failures are ignored.
				FileStream fs = File.Open(installationDir+"\\version.json", FileMode.Create, FileAccess.Write);
				BinaryWriter writer = new BinaryWriter(fs);
				writer.Write(ret.ToString().ToCharArray());
				fs.Close();
			}
			catch(Exception) {

			}
			ret["command"] = "GetInstallationInfo";
			Send(ret, o);
		}

	#region Audio streaming handlers

		// Read-only capture state accessors.
		public bool IsSystemAudioCaptureActive {
			// Reading under the same lock that Start and Stop use gives a consistent view of the
			// capture object and its destination.
			get {
				lock(_systemAudioLock) {
					return _systemAudioCapture != null && _systemAudioCapture.IsActive;
				}
			}
		}

		/// <summary>
		/// True only for an active capture whose destination is "stream"; a capture writing to a
		/// file reports false here.
		/// </summary>
		public bool IsSystemAudioStreamingToWebSocket {
			get {
				lock(_systemAudioLock) {
					return _systemAudioCapture != null && _systemAudioCapture.IsActive &&
						_systemAudioDestination == DestinationStream;
				}
			}
		}

		/// <summary>
		/// The whole start sequence runs under the lock, so two concurrent start requests cannot
		/// both pass the guard. Each Try step fills ret with an error and returns false on failure,
		/// ending the sequence; the reply is sent while the lock is still held.
		/// </summary>
		private void StartSystemAudioCapture(JObject o) {
			JObject ret = new JObject { ["command"] = "StartSystemAudioCapture" };

			lock(_systemAudioLock) {
				// One-per-connection guard.
				if(_systemAudioCapture != null && _systemAudioCapture.IsActive) {
					RespondError(ret, "Already-started", "A system audio capture is already active on this connection");
					Send(ret, o);
					return;
				}

				StartParams p;
				if(!TryParseStartParams(o, ret, out p)) {
					Send(ret, o);
					return;
				}

				// The file writer is opened before TryStartCapture runs, and only when the parsed
				// parameters call for one.
				if(!TryOpenFileWriterIfNeeded(p, ret)) {
					Send(ret, o);
					return;
				}

				if(!TryStartCapture(p, ret)) {
					Send(ret, o);
					return;
				}

				BuildStartedResponse(p, ret);
				Send(ret, o);
			}
		}

		/// <summary>
		/// Works in two phases: the state is snapshotted and cleared under the lock, then the
		/// capture and file are torn down outside it, so the status properties and a new start do
		/// not wait on device teardown.
		/// </summary>
		private void StopSystemAudioCapture(JObject o) {
			JObject ret = new JObject { ["command"] = "StopSystemAudioCapture" };

			SystemAudioCapture captureToStop;
			IMonoAudioWriter writerToClose;
			Stream fileToClose;
			string destination;
			string fileToCleanup;

			lock(_systemAudioLock) {
				// Only a null capture is refused, so a capture that has already gone inactive can
				// still be stopped, which clears it.
				if(_systemAudioCapture == null) {
					RespondError(ret, "Not-started", "No active system audio capture on this connection");
					Send(ret, o);
					return;
				}

				captureToStop = _systemAudioCapture;
				writerToClose = _systemAudioFileWriter;
				fileToClose = _systemAudioFileStream;
				destination = _systemAudioDestination;
				fileToCleanup = _systemAudioFile;

				// Clear the per-connection capture state while still holding the lock.
				ClearCaptureState();
			}

			// Outside the lock: stop the capture, then close any file writer.
			long bytesDelivered = 0;
			// Each teardown step has its own try so one failure does not skip the rest;
			// BytesDelivered is read after Stop returns, and if reading it throws the reply
			// reports 0.
			try { captureToStop.Stop(); } catch(Exception) { }
			try { bytesDelivered = captureToStop.BytesDelivered; } catch(Exception) { }
			try { captureToStop.Dispose(); } catch(Exception) { }

			// The writer and its stream are closed only after the capture has been stopped and
			// disposed.
			CloseWriterAndStream(writerToClose, fileToClose);

			// destination and file are added only when they were set on the capture being stopped.
			ret["status"] = "stopped";
			ret["bytesDelivered"] = bytesDelivered;
			if(destination != null)
				ret["destination"] = destination;
			if(fileToCleanup != null)
				ret["file"] = fileToCleanup;
			Send(ret, o);
		}
	#endregion
	}
}
