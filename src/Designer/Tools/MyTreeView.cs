/*
 * A WinForms TreeView that keeps its own multi-node selection, marks nodes as cut, highlights a
 * drop target during dragging, saves and restores the scroll position, and reduces flicker.
 * Selection, drop-target and cut state are all shown by changing node colours or image keys, and
 * each feature puts those back when a node leaves its state. Cut marking stores each node's old
 * image index in a list that runs parallel to the cut node list. DefWndProc intercepts left clicks
 * to clear the tooltip and to detect a timed second click, drops native double-click messages, and
 * can block painting while StopPainting is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Drawing;

namespace VelsaLia.Designer.Tools
{
    public class MyTreeView : TreeView
    {

        #region  P/Invoke bits 
        /// <summary>
        /// TVM_* messages are offsets from TV_FIRST; SB_HORZ and SB_VERT select which scroll bar
        /// GetScrollPos and SetScrollPos act on.
        /// </summary>
        private const int TV_FIRST = 0x1100;
        private const int TVM_SETBKCOLOR = TV_FIRST + 29;
        private const int TVM_SETEXTENDEDSTYLE = TV_FIRST + 44;
        private const int TVS_EX_DOUBLEBUFFER = 0x4;
        private const int SB_HORZ = 0x0;
        private const int SB_VERT = 0x1;

        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet=System.Runtime.InteropServices.CharSet.Auto)]
        public static extern int GetScrollPos(int hWnd, int nBar);

        [DllImport("user32.dll")]
        static extern int SetScrollPos(IntPtr hWnd, int nBar, int nPos, bool bRedraw);

        #endregion

        /// <summary>
        /// When true, DefWndProc swallows the focus, paint and erase-background messages, so the
        /// control does not redraw.
        /// </summary>
        public bool StopPainting { get; set; }
        public bool ClickOnToolTip { get; set; }
        public string LastToolTip { get; set; }
        /// <summary>
        /// The node currently coloured as a drop target; StartDragging sets it and
        /// ClearLastDropNode restores its colours.
        /// </summary>
        public TreeNode LastDropNode { get; set; }
        public bool MustLooseFocus { get; set; }

        /// <summary>
        /// Holds the DateTime ticks of the click that cleared a tooltip, or 0 when none is pending;
        /// DefWndProc measures the next click against it.
        /// </summary>
        public long ClickedOnce;
        public string ClickedOncePath;
        public bool ClickedTwice = false;


        public MyTreeView()
            : base()
        {

            // On systems other than Vista, UserPaint is also set, so OnPaint has the native
            // control draw through WM_PRINTCLIENT.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            if (!NativeInterop.IsWinVista)
            {
                // This style is not handled by the native control on Windows Vista. In fact, it
                // causes flicker when TVS_EX_DOUBLEBUFFER is set in newer versions of Windows.
                SetStyle(ControlStyles.UserPaint, true);
            }

            // Make the tree indent look better.
            this.Indent = 15;
            // The two cut lists stay parallel: _cutNodeOldImageIndexes[i] is the image index
            // _cutNodes[i] had before it was cut.
            ContextMenuStrip = new ContextMenuStrip();
            _selection = new List<TreeNode>();
            _cutNodes = new List<TreeNode>();
            _cutNodeOldImageIndexes = new List<int>();

        }


        /// <summary>
        /// A node that is also selected keeps its selection colours; only the reference is dropped.
        /// </summary>
        public void ClearLastDropNode()
        {
            if (LastDropNode != null)
            {
                if (!_selection.Contains(LastDropNode))
                {
                    LastDropNode.ForeColor = ForeColor;
                    LastDropNode.BackColor = BackColor;
                }
                LastDropNode = null;
            }
        }

        /// <summary>
        /// Because style is either 0 or the double-buffer flag, the message is sent only when
        /// DoubleBuffered is true; wParam is the mask of styles to change and lParam their new
        /// values.
        /// </summary>
        private void UpdateExtendedStyles()
        {
            int style = 0;

            // Enable WS_EX_DOUBLEBUFFER if set.
            if (DoubleBuffered)
            {
                style |= TVS_EX_DOUBLEBUFFER;
            }

            // Make sure we actually have styles to set.
            if (style != 0)
            {
                NativeInterop.SendMessage(this.Handle, TVM_SETEXTENDEDSTYLE, (IntPtr)TVS_EX_DOUBLEBUFFER, (IntPtr)style);
            }
        }

        /// <summary>
        /// Extended styles and the native background colour need a window handle, so they are sent
        /// only after the base creates it.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            UpdateExtendedStyles();
            if (!NativeInterop.IsWinXP)
            {
                // TVM_SETBKCOLOR takes a COLORREF, hence the conversion through
                // ColorTranslator.ToWin32.
                NativeInterop.SendMessage(this.Handle, TVM_SETBKCOLOR, IntPtr.Zero, (IntPtr)ColorTranslator.ToWin32(BackColor));
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // With UserPaint on, the native control does not paint on its own; WM_PRINTCLIENT
            // makes the default window procedure draw into this paint DC, which must be released
            // before base.OnPaint uses the Graphics again.
            if (GetStyle(ControlStyles.UserPaint))
            {
                // Send WM_PRINTCLIENT to request that the TreeView draw the background graphics in our DC. 
                Message m = new Message();
                m.HWnd = this.Handle;
                m.Msg = NativeInterop.WM_PRINTCLIENT;
                m.WParam = e.Graphics.GetHdc();
                m.LParam = (IntPtr)NativeInterop.PRF_CLIENT;

                this.DefWndProc(ref m);
                e.Graphics.ReleaseHdc(m.WParam);
            }
            base.OnPaint(e);
        }


        protected override void DefWndProc(ref Message m)
        {
            // Suppress the tooltip
            if (m.Msg == 0x201)// WM_LBUTTONDOWN
            {
                // On a left button down with a tooltip set, the click clears the tooltip and
                // records its time. Without a tooltip, a click inside DoubleClickTime of that
                // recorded click, whose selected node's path equals ClickedOncePath, clears the
                // selection, runs the node's action and sets ClickedTwice. For example, with a 500
                // ms limit, a click 300 ms later resets the pending state, but one 700 ms later
                // leaves it set.
                ToolTip tool = VelsaLia.UI.ProjectContext.Current.MainForm.ToolTip;
                LastToolTip = tool.GetToolTip(this);
                if (!string.IsNullOrEmpty(LastToolTip))
                {
                    tool.SetToolTip(this, string.Empty);
                    ClickedOnce = DateTime.Now.Ticks;
                }
                else
                {
                    if (ClickedOnce != 0)
                    {
                        if (TimeSpan.FromTicks(DateTime.Now.Ticks - ClickedOnce).TotalMilliseconds < SystemInformation.DoubleClickTime)
                        {
                            if (SelectedNode != null && SelectedNode.FullPath == ClickedOncePath)
                            {
                                ClearSelection();
                                ExplorerNode.ExecuteAction(SelectedNode);
                                ClickedTwice = true;
                            }
                            ClickedOnce = 0;
                            ClickedOncePath = null;
                        }
                    }
                }
            }
            // Native double-click messages never reach the control, so double clicks act only
            // through the click timing above.
            if (m.Msg == 0x203)//WM_LBUTTONDBLCLK
            {
                return;
            }
            if (this.StopPainting)
            {
                // Returning with a zero result skips default handling, so no painting or focus
                // drawing happens while StopPainting is set.
                switch (m.Msg)
                {
                    case 7: // WM_SETFOCUS
                    case 8: // WM_KILLFOCUS
                    case 15: // WM_PAINT
                    case 20: // WM_ERASEBKGND
                        m.Result = IntPtr.Zero;
                        return;
                }
            }
            base.DefWndProc(ref m);
        }

        /// <summary>
        /// Needs at least one root node, because it indexes both the first and the last root. The
        /// last and first roots are scrolled to before the target is made visible.
        /// </summary>
        public void EnsureVisible(TreeNode node)
        {
            TreeNode last = this.Nodes[this.Nodes.Count - 1];
            TreeNode first = this.Nodes[0];
            last.EnsureVisible();
            first.EnsureVisible();
            node.EnsureVisible();
        }

        private Point GetTreeViewScrollPos(TreeView treeView)
        {
            // The handle is cast to int to match the GetScrollPos declaration above.
            int y = GetScrollPos((int)treeView.Handle, SB_VERT);
            int x = GetScrollPos((int)treeView.Handle, SB_HORZ);
            Point p = new Point(x, y);

            return p;
        }

        public Point GetScrollPosition()
        {
            return GetTreeViewScrollPos(this);
        }



        /// <summary>
        /// The horizontal bar is set before the vertical one, and each call asks for a redraw of
        /// its scroll bar.
        /// </summary>
        private void SetTreeViewScrollPos(TreeView treeView, Point scrollPosition)
        {
            // Horizontal position:
            SetScrollPos(treeView.Handle, SB_HORZ, scrollPosition.X, true);

            // Vertical position:
            SetScrollPos(treeView.Handle, SB_VERT, scrollPosition.Y, true);
        }

        /// <summary>
        /// Filled by SaveScrollPos. If RestoreScrollPos runs before any save, it writes the default
        /// (0,0).
        /// </summary>
        Point _currentScrollPos;
        public void SaveScrollPos()
        {
            _currentScrollPos = GetTreeViewScrollPos(this);
        }
        public void RestoreScrollPos()
        {
            RestoreScrollPos(false);
        }
        public void RestoreScrollPos(bool horizontalOnly)
        {
            // The current vertical position replaces the saved Y, so only X actually moves. This
            // also overwrites the saved Y for later restores.
            if (horizontalOnly)
            {
                Point p = GetScrollPosition();
                _currentScrollPos.Y = p.Y;
            }
            SetTreeViewScrollPos(this, _currentScrollPos);
        }

        private List<TreeNode> _cutNodes;
        public List<TreeNode> CutNodes
        {
            get
            {
                return _cutNodes;
            }
        }
        public void ClearCutNodes()
        {
            RestoreCutNodeImages();
        }
        /// <summary>
        /// Restores images by list position and then empties both lists, so the lists must keep the
        /// same order that CutSelectedNodes gives them.
        /// </summary>
        private void RestoreCutNodeImages()
        {
            BeginUpdate();
            for (int i = 0; i < _cutNodes.Count; i++)
            {
                TreeNode node = _cutNodes[i];
                node.ImageIndex = _cutNodeOldImageIndexes[i];
                node.SelectedImageIndex = _cutNodeOldImageIndexes[i];
            }
            _cutNodeOldImageIndexes.Clear();
            _cutNodes.Clear();
            EndUpdate();
        }

        List<int> _cutNodeOldImageIndexes;
        /// <summary>
        /// Any earlier cut is undone first. The clicked node is added unless it is already
        /// selected, so it is never listed twice. Each node then shows the "Altered_" image for its
        /// current key: a node at index 3 with key "Folder" saves 3 and takes the key
        /// "Altered_Folder".
        /// </summary>
        public void CutSelectedNodes(TreeNode node)
        {
            BeginUpdate();
            RestoreCutNodeImages();
            if (!_selection.Contains(node))
            {
                _cutNodes.Add(node);
            }
            _cutNodes.AddRange(_selection);
            foreach (TreeNode n in _cutNodes)
            {
                _cutNodeOldImageIndexes.Add(n.ImageIndex);
                string key = node.TreeView.ImageList.Images.Keys[n.ImageIndex];
                {
                    n.ImageKey = string.Format("Altered_{0}", key);
                    n.SelectedImageKey = n.ImageKey;
                }
            }
            EndUpdate();
        }

        public void ClearAllSelections()
        {
            RestoreCutNodeImages();
            ClearSelection();
        }

        public bool IsControlKeyPressed
        {
            get
            {
                return (ModifierKeys & Keys.Control) == Keys.Control;
            }
        }

        public bool IsShiftKeyPressed
        {
            get
            {
                return (ModifierKeys & Keys.Shift) == Keys.Shift;
            }
        }
        private List<TreeNode> _selection;
        public List<TreeNode> Selection
        {
            get
            {
                return _selection;
            }
        }

        /// <summary>
        /// An empty selection accepts any node. Otherwise a node joins only if its ExplorerNode tag
        /// has the same Name as the first selected node's tag.
        /// </summary>
        public bool BelongsToSelection(TreeNode node)
        {
            if (_selection.Count == 0) return true;
            ExplorerNode explorerNode = (ExplorerNode)node.Tag;
            ExplorerNode firstSelected = (ExplorerNode)_selection[0].Tag;
            return explorerNode.Name == firstSelected.Name;
        }

        public void AddToSelection(TreeNode node)
        {
            // A node of another kind is silently ignored. Adding a node that is already selected
            // only applies its colours again.
            if (BelongsToSelection(node))
            {
                if (!_selection.Contains(node))
                {
                    _selection.Add(node);
                }
                node.BackColor = ProfessionalColors.MenuItemSelectedGradientBegin;
                node.ForeColor = SystemColors.MenuText;
            }
        }
        public void RemoveFromSelection(TreeNode node)
        {
            if (_selection.Contains(node))
            {
                node.BackColor = BackColor;
                node.ForeColor = ForeColor;
                _selection.Remove(node);
            }
        }

        /// <summary>
        /// Only the background of each node is reset, to Transparent; foreground colours are left
        /// as they were.
        /// </summary>
        public void ClearSelection()
        {
            if (Selection.Count > 0)
            {
                BeginUpdate();
                foreach (TreeNode node in _selection)
                {
                    node.BackColor = Color.Transparent;
                }
                _selection.Clear();
                EndUpdate();
            }
        }

        /// <summary>
        /// ShowSelectionHighlight paints selected nodes ControlLight, and HideSelectionHighlight
        /// gives them the selected gradient colour with the tree's ForeColor.
        /// </summary>
        public void ShowSelectionHighlight()
        {
            foreach (TreeNode node in _selection)
            {
                node.BackColor = SystemColors.ControlLight;
            }
        }

        public void HideSelectionHighlight()
        {
            foreach (TreeNode node in _selection)
            {
                node.BackColor = ProfessionalColors.MenuItemSelectedGradientBegin;
                node.ForeColor = this.ForeColor;
            }
        }

        public void StartDragging(TreeNode dropNode)
        {
            // Calling it again with the same node changes nothing; a new node first restores the
            // previous target's colours.
            if (LastDropNode != dropNode)
            {
                ClearLastDropNode();
                dropNode.BackColor = ProfessionalColors.MenuItemSelectedGradientBegin;
                dropNode.ForeColor = SystemColors.MenuText;
                LastDropNode = dropNode;
            }
        }


        internal void SelectRange(TreeNode treeNode1, TreeNode treeNode2)
        {
            ExplorerNode node2 = (ExplorerNode)treeNode2.Tag;
            // The end that is shown higher in the tree starts the walk down the visible nodes.
            TreeNode first = treeNode1.Bounds.Top < treeNode2.Bounds.Top ? treeNode1 : treeNode2;
            TreeNode last = first == treeNode1 ? treeNode2 : treeNode1;
            BeginUpdate();
            ClearSelection();
            // Walks visible nodes from the upper end and stops at the lower one. If the lower end
            // is never reached, the walk runs to the last visible node. Only nodes whose tag Name
            // matches treeNode2's are added: with rows file A, folder B and file C and ends A and
            // C, A and C are selected.
            for (; first != null; first = first.NextVisibleNode)
            {
                if (((ExplorerNode)first.Tag).Name == node2.Name)
                {
                    AddToSelection(first);
                }
                if (first == last)
                {
                    break;
                }
            }
            EndUpdate();
        }
    }
}
