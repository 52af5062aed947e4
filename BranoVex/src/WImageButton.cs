/*
 * Draws a clickable control from three background images, one for each mouse state, plus an icon
 * and caption placed above or beside each other, and a small round badge near the top-right
 * corner. The mouse handlers move a private ControlState between Normal, Hover and Pressed. Every
 * property setter and every state change calls Invalidate. OnPaint then draws the background, icon
 * and text, badge, and a grey veil when disabled, in that order, so later layers cover earlier
 * ones. A left press clears the badge text, and the repaint caused by the Pressed state makes the
 * badge vanish.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Drawing2D;

namespace BranoVex
{
    /// <summary>
    /// DefaultEvent("Click") makes a double-click in the designer wire up the Click handler, and
    /// ToolboxBitmap borrows the standard Button icon.
    /// </summary>
    [ToolboxItem(true), ToolboxBitmap(typeof(Button)), DefaultEvent("Click")]
    public class WImageButton : Control
    {
        /// <summary>
        /// DrawText reads this value, and any value outside these two falls into the default
        /// branch, which lays out like ImageAboveText.
        /// </summary>
        public enum TextImageRelationStyle
        {
            ImageBeforeText = 0,
            ImageAboveText = 1,
        }

        /// <summary>
        /// The icon is drawn scaled into a rectangle of _imageSize, whatever its own pixel size.
        /// </summary>
        private Image _image;
        /// <summary>
        /// Gap in pixels between icon and text, counted in the centring maths of both layouts.
        /// </summary>
        private int _imageTextSplitWidth;
        private Size _imageSize = new Size(32, 32);
        private TextImageRelationStyle _textImageRelation = TextImageRelationStyle.ImageAboveText;
        /// <summary>
        /// The three background images are stretched over the whole client area, and only the one
        /// matching the current ControlState is drawn.
        /// </summary>
        private Image _backImageNormal;
        private Image _backImageOver;
        private Image _backImageDown;
        /// <summary>
        /// An empty or null string means DrawTips draws no badge at all.
        /// </summary>
        private string _tipsText = "";
        private Size _tipsSize = new Size(16, 16);
        /// <summary>
        /// X pushes the badge left from the right edge, and Y pushes it down from the top.
        /// </summary>
        private Point _tipsOffset = Point.Empty;
        /// <summary>
        /// Each control creates its own default badge font instance.
        /// </summary>
        private Font _tipsFont = new System.Drawing.Font("Arial", 8);
        private Color _tipsBackColor = Color.FromArgb(242, 81, 108);
        private Color _tipsForeColor = Color.FromArgb(251, 251, 251);
        /// <summary>
        /// Changed only through the ControlState property, so that every change triggers a repaint.
        /// </summary>
        private ControlState _controlState;

        public WImageButton()
        {
            // Double buffering with AllPaintingInWmPaint avoids flicker on hover repaints, and
            // ResizeRedraw repaints the whole control after a resize so the centred layout is
            // recomputed.
            SetStyle(ControlStyles.UserPaint |
             ControlStyles.ResizeRedraw |
             ControlStyles.SupportsTransparentBackColor |
             ControlStyles.AllPaintingInWmPaint |
             ControlStyles.OptimizedDoubleBuffer, true);

            // UpdateStyles applies the new style bits. SupportsTransparentBackColor must already
            // be set before BackColor can be assigned Color.Transparent.
            UpdateStyles();
            BackColor = Color.Transparent;
        }

        protected override Size DefaultSize
        {
            // The default 80x85 leaves room for the default 32x32 icon with a line of text beneath
            // it.
            get { return new Size(80, 85); }
        }

        /// <summary>
        /// Overridden only so that changing the caption repaints the custom-drawn text. Setting the
        /// same value does nothing.
        /// </summary>
        public override string Text
        {
            get
            {
                return base.Text;
            }
            set
            {
                if (base.Text != value)
                {
                    base.Text = value;
                    Invalidate();
                }
            }
        }


        /// <summary>
        /// 获取或设置按钮上的图标
        /// </summary>
        [Browsable(true),
        Category("Custom"),
        Description("按钮上的图标"),
        DefaultValue(null),
        RefreshProperties(RefreshProperties.Repaint)]
        public Image Image
        {
            get { return _image; }
            set
            {
                if (_image != value)
                {
                    _image = value;
                    Invalidate();
                }
            }
        }

        /// <summary>
        /// 获取或设置图标大小
        /// </summary>
        [Browsable(true),
        Category("Custom"),
        Description("图标大小"),
        DefaultValue(typeof(Size), "32,32"),
        RefreshProperties(RefreshProperties.Repaint)]
        public Size ImageSize
        {
            get { return _imageSize; }
            set
            {
                if (value != _imageSize)
                {
                    _imageSize = value;
                    Invalidate();
                }
            }
        }

        /// <summary>
        /// 获取或设置图标与文本的间隔
        /// </summary>
        [Browsable(true),
        Category("Custom"),
        Description("图标与文本的间隔"),
        DefaultValue(0),
        RefreshProperties(RefreshProperties.Repaint)]
        public int ImageTextSplitWidth
        {
            get { return _imageTextSplitWidth; }
            set
            {
                if (_imageTextSplitWidth != value)
                {
                    _imageTextSplitWidth = value;
                    Invalidate();
                }
            }
        }

        /// <summary>
        /// 获取或设置图标与文本的排列方式
        /// </summary>
        [Browsable(true),
        Category("Custom"),
        Description("图标与文本的排列方式"),
        DefaultValue(typeof(TextImageRelationStyle), "ImageAboveText"),
        RefreshProperties(RefreshProperties.Repaint)]
        public TextImageRelationStyle TextImageRelation
        {
            get { return _textImageRelation; }
            set
            {
                if (_textImageRelation != value)
                {
                    _textImageRelation = value;
                    Invalidate();
                }
            }
        }

        /// <summary>
        /// 获取或设置背景图像
        /// </summary>
        [Browsable(true),
        Category("Custom"),
        Description("背景图像"),
        DefaultValue(null),
        RefreshProperties(RefreshProperties.Repaint)]
        public Image BackImageNormal
        {
            get { return _backImageNormal; }
            set
            {
                if (_backImageNormal != value)
                {
                    _backImageNormal = value;
                    Invalidate();
                }
            }
        }

        /// <summary>
        /// 获取或设置背景图像鼠标滑过
        /// </summary>
        [Browsable(true),
        Category("Custom"),
        Description("背景图像鼠标滑过"),
        DefaultValue(null),
        RefreshProperties(RefreshProperties.Repaint)]
        public Image BackImageOver
        {
            get { return _backImageOver; }
            set
            {
                if (_backImageOver != value)
                {
                    _backImageOver = value;
                    Invalidate();
                }
            }
        }

        /// <summary>
        /// 获取或设置背景图像鼠标按下
        /// </summary>
        [Browsable(true),
        Category("Custom"),
        Description("背景图像鼠标按下"),
        DefaultValue(null),
        RefreshProperties(RefreshProperties.Repaint)]
        public Image BackImageDown
        {
            get { return _backImageDown; }
            set
            {
                if (_backImageDown != value)
                {
                    _backImageDown = value;
                    Invalidate();
                }
            }
        }

        /// <summary>
        /// 获取或设置按钮右上角的提醒文本消息,用户单击按钮后消失
        /// </summary>
        [Browsable(true),
        Category("Custom"),
        Description("按钮右上角的提醒文本消息,用户单击按钮后消失"),
        DefaultValue(""),
        RefreshProperties(RefreshProperties.Repaint)]
        public string TipsText
        {
            get { return _tipsText; }
            set
            {
                if (_tipsText != value)
                {
                    _tipsText = value;
                    Invalidate();
                }
            }
        }

        /// <summary>
        /// 获取或设置提醒标识大小
        /// </summary>
        [Browsable(true),
        Category("Custom"),
        Description("提醒标识大小"),
        DefaultValue(typeof(Size), "16,16"),
        RefreshProperties(RefreshProperties.Repaint)]
        public Size TipsSize
        {
            get { return _tipsSize; }
            set
            {
                if (value != _tipsSize)
                {
                    _tipsSize = value;
                    Invalidate();
                }
            }
        }

        /// <summary>
        /// 获取或设置提醒标识偏移量
        /// </summary>
        [Browsable(true),
        Category("Custom"),
        Description("提醒标识偏移量"),
        DefaultValue(typeof(Point), "0,0"),
        RefreshProperties(RefreshProperties.Repaint)]
        public Point TipsOffset
        {
            get { return _tipsOffset; }
            set
            {
                if (value != _tipsOffset)
                {
                    _tipsOffset = value;
                    Invalidate();
                }
            }
        }
        /// <summary>
        /// 获取或设置提醒文本字体
        /// </summary>
        [Browsable(true),
        Category("Custom"),
        Description("提醒文本字体"),
        DefaultValue(typeof(Font), "Arial,8"),
        RefreshProperties(RefreshProperties.Repaint)]
        public Font TipsFont
        {
            get { return _tipsFont; }
            set
            {
                if (value != _tipsFont)
                {
                    _tipsFont = value;
                    Invalidate();
                }
            }
        }
        /// <summary>
        /// 获取或设置提醒框背景色
        /// </summary>
        [Browsable(true),
        Category("Custom"),
        Description("提醒框背景色"),
        DefaultValue(typeof(Color), "242, 81, 108"),
        RefreshProperties(RefreshProperties.Repaint)]
        public Color TipsBackColor
        {
            get { return _tipsBackColor; }
            set
            {
                if (value != _tipsBackColor)
                {
                    _tipsBackColor = value;
                    Invalidate();
                }
            }
        }

        /// <summary>
        /// 获取或设置提醒字体颜色
        /// </summary>
        [Browsable(true),
        Category("Custom"),
        Description("提醒字体颜色"),
        DefaultValue(typeof(Color), "251, 251, 251"),
        RefreshProperties(RefreshProperties.Repaint)]
        public Color TipsForeColor
        {
            get { return _tipsForeColor; }
            set
            {
                if (value != _tipsForeColor)
                {
                    _tipsForeColor = value;
                    Invalidate();
                }
            }
        }

        /// <summary>
        /// Every mouse handler goes through this setter. Assigning the current value again causes
        /// no repaint.
        /// </summary>
        private ControlState ControlState
        {
            get
            {
                return _controlState;
            }
            set
            {
                if (_controlState != value)
                {
                    _controlState = value;
                    Invalidate();
                }
            }
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            ControlState = ControlState.Hover;
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            ControlState = ControlState.Normal;
        }

        /// <summary>
        /// Only the left button presses the control. The badge text is cleared through the field,
        /// so the repaint comes from the change to Pressed.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button == MouseButtons.Left)
            {
                _tipsText = String.Empty;
                ControlState = ControlState.Pressed;
            }
        }

        /// <summary>
        /// Runs for any button. Because the control keeps mouse capture after a press, the release
        /// can arrive outside it. The hit test then chooses Hover if the pointer is still inside,
        /// or Normal if it has left.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);

            ControlState = ClientRectangle.Contains(e.Location) ? ControlState.Hover : ControlState.Normal;
        }

        /// <summary>
        /// In the designer the method returns before any custom drawing, so icon, text and badge
        /// show only at run time.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (DesignMode)
            {
                return;
            }

            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
            g.InterpolationMode = InterpolationMode.High;

            DrawBackground(g);
            DrawText(g);
            DrawTips(g);

            //invalid if not enabled
            if (!Enabled)
            {
                // Alpha 80 of 255 lays a translucent light-grey wash over whatever was painted,
                // without hiding it.
                using (SolidBrush sb = new SolidBrush(Color.FromArgb(80, Color.LightGray)))
                {
                    // e.ClipRectangle is only the area being repainted, so the wash covers exactly
                    // the invalidated part.
                    g.FillRectangle(sb, e.ClipRectangle);
                }
            }
        }

        /// <summary>
        /// Focused shares the normal image. If the image for the current state is null, nothing is
        /// drawn here: there is no fallback to another state's image, and the background painted by
        /// the base class shows through.
        /// </summary>
        private void DrawBackground(Graphics g)
        {
            switch (ControlState)
            {
                case ControlState.Normal:
                case ControlState.Focused:
                    if (_backImageNormal != null)
                    {
                        g.DrawImage(_backImageNormal, ClientRectangle);
                        return;
                    }
                    break;
                case ControlState.Hover:
                    if (_backImageOver != null)
                    {
                        g.DrawImage(_backImageOver, ClientRectangle);
                        return;
                    }
                    break;
                case ControlState.Pressed:
                    if (_backImageDown != null)
                    {
                        g.DrawImage(_backImageDown, ClientRectangle);
                        return;
                    }
                    break;
            }
        }


        private void DrawText(Graphics g)
        {
            RectangleF textRect = RectangleF.Empty;
            RectangleF imageRect = RectangleF.Empty;

            // The measured text size is used only to centre the icon and text together as one
            // block. The text itself is drawn with Graphics.DrawString.
            Size textSize = TextRenderer.MeasureText(Text, this.Font);

            // These defaults apply only to ImageBeforeText with an icon. Text then starts at the
            // left of its rectangle and is centred vertically.
            StringFormat stringFormat = new StringFormat()
            {
                Alignment = StringAlignment.Near,
                LineAlignment = StringAlignment.Center
            };


            switch (_textImageRelation)
            {
                case TextImageRelationStyle.ImageAboveText:
                default:
                    if (_image != null)
                    {
                        imageRect.Size = _imageSize;

                        // With the default 80x85 size, a 32x32 icon, a gap of 0 and text 15 high,
                        // Y is (85-32-0-15)/2 = 19. That centres the icon and text vertically as
                        // one block.
                        imageRect.Y = (this.Height - imageRect.Height - _imageTextSplitWidth - textSize.Height) / 2;
                        imageRect.X = (this.Width - imageRect.Width) / 2;

                        // Following the same numbers, text starts at 19+32+1+0 = 52 and is 85-52-1
                        // = 32 high, spanning the full width and aligned to the top of that band.
                        textRect.Y = imageRect.Bottom + 1 + _imageTextSplitWidth;
                        textRect.Width = this.Width;
                        textRect.Height = this.Height - textRect.Y - 1;

                        stringFormat.Alignment = StringAlignment.Center;
                        stringFormat.LineAlignment = StringAlignment.Near;
                    }
                    else
                    {
                        // Without an icon, the text fills the whole control. It is centred
                        // horizontally and, through the initial LineAlignment, vertically.
                        stringFormat.Alignment = StringAlignment.Center;
                        textRect.Size = new SizeF(this.Width, this.Height);
                    }
                    break;
                case TextImageRelationStyle.ImageBeforeText:
                    if (_image != null)
                    {
                        imageRect.Size = _imageSize;

                        // Example: width 80, icon 32, gap 4, text 30 wide gives X = (80-32-4-30)/2
                        // = 7 and Y = (85-32)/2 = 26.5. Icon, gap and text are centred as one row.
                        imageRect.Y = (this.Height - imageRect.Height) / 2;
                        imageRect.X = (this.Width - imageRect.Width - _imageTextSplitWidth - textSize.Width) / 2;

                        // Continuing the example, text starts at 39+4+1 = 44 and is 80-44-2 = 34
                        // wide, laid out from the left and centred vertically.
                        textRect.X = imageRect.Right + _imageTextSplitWidth + 1;
                        textRect.Y = 2;
                        textRect.Size = new SizeF(this.Width - textRect.X - 2, this.Height);
                    }
                    else
                    {
                        stringFormat.Alignment = StringAlignment.Center;
                        textRect.Size = new SizeF(this.Width, this.Height);
                    }
                    break;
            }

            // Without an icon, imageRect stays empty and is never drawn.
            if (_image != null)
            {
                g.DrawImage(_image, imageRect);
            }

            using (SolidBrush sb = new SolidBrush(ForeColor))
            {
                g.DrawString(Text, Font, sb, textRect, stringFormat);
            }

            // The StringFormat is not in a using block, so it is disposed here after its last use.
            stringFormat.Dispose();
        }

        /// <summary>
        /// 绘制小标记提示
        /// </summary>
        private void DrawTips(Graphics g)
        {
            // A null or empty badge text skips the badge entirely, including its coloured circle.
            if (_tipsText == null || _tipsText.Length <= 0)
            {
                return;
            }
            // With width 80, a 16x16 badge and zero offset, the circle sits at x = 80-16-0-2 = 62,
            // y = 1, which keeps it 2 pixels from the right edge and 1 from the top.
            RectangleF tipsRectF = new RectangleF(Width - _tipsSize.Width - _tipsOffset.X - 2, _tipsOffset.Y + 1, _tipsSize.Width, _tipsSize.Height);
            using (SolidBrush sb = new SolidBrush(_tipsBackColor))
            {
                g.FillEllipse(sb, tipsRectF);

                // These resets stay in effect for the rest of this paint pass. That includes the
                // disabled wash that OnPaint draws after this method.
                g.SmoothingMode = SmoothingMode.Default;
                g.InterpolationMode = InterpolationMode.Default;
                // The same brush is reused with the text colour once the circle is filled.
                sb.Color = _tipsForeColor;

                using (StringFormat sf = new StringFormat())
                {
                    sf.LineAlignment = StringAlignment.Center;
                    sf.Alignment = StringAlignment.Center;
                    // The text is centred in the circle's bounding box and is not clipped or
                    // shrunk to fit, so long text can spill past the circle.
                    g.DrawString(_tipsText, _tipsFont, sb, tipsRectF, sf);
                }
            }
        }
    }
}
