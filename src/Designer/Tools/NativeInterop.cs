using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace VelsaLia.Designer.Tools {

	/// <summary>
	/// Windows helpers of the explorer trees: version checks, messages and scrolling while dragging.
	/// </summary>
	public static class NativeInterop {

		public const int WM_PRINTCLIENT = 0x0318;
		public const int PRF_CLIENT = 0x0004;

		[DllImport("user32.dll")]
		public static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

		public static bool IsWinXP {
			get {
				OperatingSystem os = Environment.OSVersion;
				return os.Platform == PlatformID.Win32NT && os.Version.Major == 5 && os.Version.Minor >= 1;
			}
		}

		public static bool IsWinVista {
			get {
				OperatingSystem os = Environment.OSVersion;
				return os.Platform == PlatformID.Win32NT && os.Version.Major >= 6;
			}
		}

		/// <summary>
		/// Scrolls the tree by one node when the pointer is within a node's height of its top or
		/// bottom edge.
		/// </summary>
		public static void Scroll(TreeView treeView) {
			Point pt = treeView.PointToClient(Cursor.Position);
			TreeNode top = treeView.TopNode;
			if (top == null)
				return;
			if (pt.Y < treeView.ItemHeight) {
				if (top.PrevVisibleNode != null)
					treeView.TopNode = top.PrevVisibleNode;
			}
			else if (pt.Y > treeView.ClientSize.Height - treeView.ItemHeight) {
				if (top.NextVisibleNode != null)
					treeView.TopNode = top.NextVisibleNode;
			}
		}
	}
}
