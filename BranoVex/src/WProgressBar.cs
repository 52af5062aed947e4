using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace BranoVex
{
    /// <summary>
    /// Owner-drawn progress bar. The filled width is Value/Maximum of the client width, drawn over
    /// a background, with an optional moving band and border.
    /// </summary>
    [ToolboxItem(true), ToolboxBitmap(typeof(ProgressBar))]
    public class WProgressBar : Control
    {
        public enum BarStyle
        {
            Color = 0,
            Image = 1,
        }

        private BarStyle _barDrawStyle = BarStyle.Color;
        /// <summary>
        /// The color arrays may have any length. FillGradient draws nothing for null or empty
        /// arrays and uses a solid fill for one color.
        /// </summary>
        private Color[] _barBackColors = new Color[] { Color.Gainsboro, Color.WhiteSmoke };
        private Color[] _barForeColors = new Color[] { Color.LimeGreen, Color.PaleGreen };
        private Image _barImageBack;
        private Image _barImageFore;
        private Image _barImageAnimation;
        private int _barImageEndsCutWidth;
        private bool _enableAnimation;
        private bool _showBorder = true;
        private int _value;
        private int _maximum = 100;
        private int _animationOffset;
        private readonly Timer _animationTimer = new Timer() { Interval = 40 };

        public WProgressBar()
        {
            // SupportsTransparentBackColor has to be set before BackColor is set to Transparent
            // below, or that assignment throws. UserPaint together with double buffering keeps all
            // drawing in OnPaint without flicker.
            SetStyle(ControlStyles.UserPaint |
             ControlStyles.ResizeRedraw |
             ControlStyles.SupportsTransparentBackColor |
             ControlStyles.AllPaintingInWmPaint |
             ControlStyles.OptimizedDoubleBuffer, true);

            UpdateStyles();
            BackColor = Color.Transparent;
            _animationTimer.Tick += (s, e) =>
            {
                // The offset moves 4 px every 40 ms, about 100 px/s. The mask wraps it at
                // 1,048,576, so it never goes negative or overflows.
                _animationOffset = (_animationOffset + 4) & 0xFFFFF;
                Invalidate();
            };
        }

        protected override Size DefaultSize
        {
            get { return new Size(200, 12); }
        }

        /// <summary>
        /// 获取或设置进度条的绘制方式
        /// </summary>
        [Browsable(true), Category("Custom"), Description("进度条的绘制方式"), DefaultValue(typeof(BarStyle), "Color")]
        public BarStyle BarDrawStyle
        {
            get { return _barDrawStyle; }
            set { _barDrawStyle = value; Invalidate(); }
        }

        /// <summary>
        /// 获取或设置背景的渐变颜色(自上而下)
        /// </summary>
        [Browsable(true), Category("Custom"), Description("背景的渐变颜色")]
        public Color[] BarBackColors
        {
            get { return _barBackColors; }
            set { _barBackColors = value; Invalidate(); }
        }

        /// <summary>
        /// 获取或设置进度的渐变颜色(自上而下)
        /// </summary>
        [Browsable(true), Category("Custom"), Description("进度的渐变颜色")]
        public Color[] BarForeColors
        {
            get { return _barForeColors; }
            set { _barForeColors = value; Invalidate(); }
        }

        [Browsable(true), Category("Custom"), Description("背景图片"), DefaultValue(null)]
        public Image BarImageBack
        {
            get { return _barImageBack; }
            set { _barImageBack = value; Invalidate(); }
        }

        [Browsable(true), Category("Custom"), Description("进度图片"), DefaultValue(null)]
        public Image BarImageFore
        {
            get { return _barImageFore; }
            set { _barImageFore = value; Invalidate(); }
        }

        [Browsable(true), Category("Custom"), Description("进度上移动的动画图片"), DefaultValue(null)]
        public Image BarImageAnimation
        {
            get { return _barImageAnimation; }
            set { _barImageAnimation = value; Invalidate(); }
        }

        /// <summary>
        /// 获取或设置图片两端不拉伸的宽度
        /// </summary>
        [Browsable(true), Category("Custom"), Description("图片两端不拉伸的宽度"), DefaultValue(0)]
        public int BarImageEndsCutWidth
        {
            get { return _barImageEndsCutWidth; }
            // Negative widths are clamped to 0.
            set { _barImageEndsCutWidth = Math.Max(0, value); Invalidate(); }
        }

        [Browsable(true), Category("Custom"), Description("是否显示进度动画"), DefaultValue(false)]
        public bool EnableAnimation
        {
            get { return _enableAnimation; }
            set
            {
                _enableAnimation = value;
                // The timer never runs in the designer. There the band is drawn at a fixed offset.
                _animationTimer.Enabled = value && !DesignMode;
                Invalidate();
            }
        }

        [Browsable(true), Category("Custom"), Description("是否显示边框"), DefaultValue(true)]
        public bool ShowBorder
        {
            get { return _showBorder; }
            set { _showBorder = value; Invalidate(); }
        }

        /// <summary>
        /// 获取或设置当前进度，限定在0与Maximum之间
        /// </summary>
        [Browsable(true), Category("Custom"), Description("当前进度"), DefaultValue(0)]
        public int Value
        {
            get { return _value; }
            // Value is clamped to [0, Maximum]. When raising both, set Maximum first or Value is
            // clipped to the old maximum.
            set { _value = Math.Max(0, Math.Min(_maximum, value)); Invalidate(); }
        }

        [Browsable(true), Category("Custom"), Description("最大进度"), DefaultValue(100)]
        public int Maximum
        {
            get { return _maximum; }
            // Maximum stays at least 1 so the division in OnPaint is never by zero. Reassigning
            // Value re-clamps it to a lowered maximum and repaints.
            set { _maximum = Math.Max(1, value); Value = _value; }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            Rectangle back = ClientRectangle;
            // The product is taken in long so width × value cannot overflow int. For example,
            // width 200, value 37 and maximum 100 give 74 px.
            Rectangle fore = new Rectangle(back.X, back.Y, (int)((long)back.Width * _value / _maximum), back.Height);

            // Image style falls back to the gradient when the matching image is not set. The same
            // applies to the fore image below.
            if (_barDrawStyle == BarStyle.Image && _barImageBack != null)
            {
                DrawImageKeepEnds(g, _barImageBack, back);
            }
            else
            {
                FillGradient(g, _barBackColors, back);
            }

            // At Value 0 neither the fill nor the animation is drawn.
            if (fore.Width > 0)
            {
                if (_barDrawStyle == BarStyle.Image && _barImageFore != null)
                {
                    DrawImageKeepEnds(g, _barImageFore, fore);
                }
                else
                {
                    FillGradient(g, _barForeColors, fore);
                }
                if (_enableAnimation)
                {
                    DrawAnimation(g, fore);
                }
            }

            if (_showBorder)
            {
                // The border is drawn last so it sits on top of the fill and the band.
                ControlPaint.DrawBorder(g, back, Color.FromArgb(160, 166, 175), ButtonBorderStyle.Solid);
            }
        }

        /// <summary>
        /// 图片两端各BarImageEndsCutWidth宽度按原样绘制，中间部分拉伸
        /// </summary>
        private void DrawImageKeepEnds(Graphics g, Image image, Rectangle rect)
        {
            // The end width is limited to half of the smaller of image width and target width, so
            // both ends fit and the middle width is never negative. For example, 8 with an image
            // 30 wide and a rect 10 wide becomes 5.
            int cut = Math.Min(_barImageEndsCutWidth, Math.Min(image.Width, rect.Width) / 2);
            // Nearest-neighbor sampling with half-pixel offset stops the stretched slices from
            // blending in neighboring pixels at their seams.
            g.InterpolationMode = InterpolationMode.NearestNeighbor;
            g.PixelOffsetMode = PixelOffsetMode.Half;
            if (cut > 0)
            {
                g.DrawImage(image, new Rectangle(rect.X, rect.Y, cut, rect.Height), new Rectangle(0, 0, cut, image.Height), GraphicsUnit.Pixel);
                g.DrawImage(image, new Rectangle(rect.Right - cut, rect.Y, cut, rect.Height), new Rectangle(image.Width - cut, 0, cut, image.Height), GraphicsUnit.Pixel);
            }
            // The middle source strip, between the two ends, is stretched over the remaining
            // width.
            g.DrawImage(image, new Rectangle(rect.X + cut, rect.Y, rect.Width - cut * 2, rect.Height),
                new Rectangle(cut, 0, image.Width - cut * 2, image.Height), GraphicsUnit.Pixel);
        }

        private static void FillGradient(Graphics g, Color[] colors, Rectangle rect)
        {
            if (rect.Width <= 0 || rect.Height <= 0 || colors == null || colors.Length == 0) return;
            if (colors.Length == 1)
            {
                using (SolidBrush brush = new SolidBrush(colors[0])) g.FillRectangle(brush, rect);
                return;
            }
            // Vertical mode puts the first color at the top and the last at the bottom.
            using (LinearGradientBrush brush = new LinearGradientBrush(rect, colors[0], colors[colors.Length - 1], LinearGradientMode.Vertical))
            {
                float[] positions = new float[colors.Length];
                // Positions are spread evenly from 0 to 1, which ColorBlend requires at both ends.
                // Three colors get 0, 0.5 and 1.
                for (int i = 0; i < colors.Length; i++) positions[i] = (float)i / (colors.Length - 1);
                brush.InterpolationColors = new ColorBlend() { Colors = colors, Positions = positions };
                g.FillRectangle(brush, rect);
            }
        }

        /// <summary>
        /// 动画：在已完成部分上从左向右移动的光带(图片或半透明白色)
        /// </summary>
        private void DrawAnimation(Graphics g, Rectangle fore)
        {
            // The band width is the animation image's width in Image style. Otherwise it is three
            // times the control height with a minimum of 10, so height 12 gives 36.
            int width = _barImageAnimation != null && _barDrawStyle == BarStyle.Image ? _barImageAnimation.Width : Math.Max(10, Height * 3);
            // Taking the offset modulo (fore width + band width) and then subtracting the band
            // width makes the band start fully left of the fill and leave fully past its right
            // edge. With fore 100 and band 36, offset 0 gives x = -36 and offset 135 gives x = 99.
            Rectangle band = new Rectangle(fore.X + _animationOffset % (fore.Width + width) - width, fore.Y, width, fore.Height);
            GraphicsState state = g.Save();
            // Clipping to the filled part keeps the band off the empty part. Saving and restoring
            // the state lets the border be drawn without the clip.
            g.SetClip(fore);
            if (_barImageAnimation != null && _barDrawStyle == BarStyle.Image)
            {
                g.DrawImage(_barImageAnimation, band);
            }
            else
            {
                using (SolidBrush brush = new SolidBrush(Color.FromArgb(90, Color.White))) g.FillRectangle(brush, band);
            }
            g.Restore(state);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The timer is disposed with the control so its ticks stop invalidating a disposed
                // control.
                _animationTimer.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
