/*
 * Draws a borderless, rounded window with a custom title strip, plus two themed controls, taking
 * images and colors from RealmTheme. NightPanel scales its artwork to cover the panel and darkens
 * it with a gradient. RealmProgress fills a gradient bar in proportion to a 0–100 value.
 * RealmWindow paints a faded backdrop, adds close and minimise buttons on load, and can be dragged
 * by its top strip.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

public class NightPanel : Panel {
    public NightPanel() { DoubleBuffered = true; }
    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e); Graphics g=e.Graphics; g.InterpolationMode=InterpolationMode.HighQualityBicubic;
        // The larger ratio makes the image cover the panel. For example, a 400x300 panel and
        // 200x200 artwork give scale 2, so the image is 400x400 and is cropped vertically.
        float scale=Math.Max((float)Width/RealmTheme.Artwork.Width,(float)Height/RealmTheme.Artwork.Height);
        // The overflow is negative, so 65% of the excess width is cut from the left and 35% from
        // the right, while the height is centred.
        float w=RealmTheme.Artwork.Width*scale,h=RealmTheme.Artwork.Height*scale; g.DrawImage(RealmTheme.Artwork,new RectangleF((Width-w)*.65f,(Height-h)/2,w,h));
        // At 90 degrees the gradient runs from top to bottom, going from nearly transparent to
        // mostly opaque.
        using(LinearGradientBrush b=new LinearGradientBrush(ClientRectangle,Color.FromArgb(10,10,20,25),Color.FromArgb(235,13,25,31),90f)) g.FillRectangle(b,ClientRectangle);
    }
}
public class RealmProgress : Control {
    private int current;
    public int Value { get { return current; } set { current=Math.Max(0,Math.Min(100,value)); Invalidate(); } }
    public RealmProgress() { DoubleBuffered = true; }
    /// <summary>
    /// The filled width is Width*current/100 in integer math, so a 250-wide bar at 40 fills 100
    /// pixels.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e) { e.Graphics.Clear(RealmTheme.Panel); if(current>0) using(LinearGradientBrush b=new LinearGradientBrush(ClientRectangle,RealmTheme.Amber,RealmTheme.Violet,0f)) e.Graphics.FillRectangle(b,0,0,Width*current/100,Height);}
}
public class RealmWindow : Form {
    private bool dragging; private Point dragStart, windowStart;
    public RealmWindow() { DoubleBuffered = true; }
    /// <summary>
    /// Matrix33 scales alpha, so the backdrop is drawn at 34% opacity over the cleared background
    /// color.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs e) { e.Graphics.Clear(RealmTheme.Background); if(ClientSize.Width<1||ClientSize.Height<1)return; float scale=Math.Max((float)ClientSize.Width/RealmTheme.Backdrop.Width,(float)ClientSize.Height/RealmTheme.Backdrop.Height); int w=(int)(RealmTheme.Backdrop.Width*scale),h=(int)(RealmTheme.Backdrop.Height*scale); using(ImageAttributes a=new ImageAttributes()){ColorMatrix m=new ColorMatrix();m.Matrix33=.34f;a.SetColorMatrix(m);e.Graphics.DrawImage(RealmTheme.Backdrop,new Rectangle((ClientSize.Width-w)/2,(ClientSize.Height-h)/2,w,h),0,0,RealmTheme.Backdrop.Width,RealmTheme.Backdrop.Height,GraphicsUnit.Pixel,a);} }
    protected override void OnLoad(EventArgs e) { base.OnLoad(e); FormBorderStyle=FormBorderStyle.None; using(GraphicsPath p=RealmTheme.Round(new Rectangle(0,0,Width,Height),16)) Region=new Region(p); Button close=new Button{Text="×",Bounds=new Rectangle(ClientSize.Width-43,1,37,22),FlatStyle=FlatStyle.Flat,BackColor=RealmTheme.Background,ForeColor=RealmTheme.Muted,Font=new Font("Segoe UI",12),TabStop=false}; close.FlatAppearance.BorderSize=0; close.Click+=(s,a)=>Close(); Controls.Add(close); close.BringToFront(); Button min=new Button{Text="−",Bounds=new Rectangle(ClientSize.Width-82,1,37,22),FlatStyle=FlatStyle.Flat,BackColor=RealmTheme.Background,ForeColor=RealmTheme.Muted,TabStop=false}; min.FlatAppearance.BorderSize=0; min.Click+=(s,a)=>WindowState=FormWindowState.Minimized; Controls.Add(min); min.BringToFront(); }
    /// <summary>
    /// A drag starts only in the top 23 pixels, the strip that holds the buttons. Capture keeps
    /// mouse events coming if the cursor leaves the form.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); if(e.Button==MouseButtons.Left&&e.Y<23){dragging=true;dragStart=Cursor.Position;windowStart=Location;Capture=true;} }
    /// <summary>
    /// Screen coordinates are used because the form moves under the cursor during the drag.
    /// </summary>
    protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); if(dragging) { Point p=Cursor.Position; Location=new Point(windowStart.X+p.X-dragStart.X,windowStart.Y+p.Y-dragStart.Y); } }
    protected override void OnMouseUp(MouseEventArgs e) { dragging=false; Capture=false; base.OnMouseUp(e); }
}
