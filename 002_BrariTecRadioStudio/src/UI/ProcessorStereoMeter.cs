/*
 * A WPF element that draws a two-channel stereo level meter. Update stores peak and RMS
 * amplitudes, turns each peak into a 0–1 bar height and requests a redraw. OnRender draws 30
 * segments per channel, an RMS marker and dB readouts from that state.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace BrariTecRadioStudio.UI;

public sealed class ProcessorStereoMeter : FrameworkElement
{
    private static readonly Typeface Font = new("Segoe UI");
    private static readonly Brush Green = Brushes.MediumSeaGreen;
    private static readonly Brush Amber = Brushes.Goldenrod;
    private static readonly Brush Red = Brushes.IndianRed;
    private double _peakL, _peakR, _rmsL, _rmsR, _displayL, _displayR;
    private bool _available;

    public void Update(double peakL, double peakR, double rmsL, double rmsR, bool available)
    {
        _peakL=peakL;_peakR=peakR;_rmsL=rmsL;_rmsR=rmsR;_available=available;
        // The bar rises at once but falls at most 0.04 per call. For example, a bar at 0.8 with a
        // new peak level of 0.5 becomes max(0.5, 0.76) = 0.76.
        _displayL=Math.Max(Level(peakL),_displayL-0.04);_displayR=Math.Max(Level(peakR),_displayR-0.04);
        if(!available)_displayL=_displayR=0;
        InvalidateVisual();
    }
    /// <summary>
    /// Maps −60…0 dBFS linearly onto 0…1. For example, 0.1 is −20 dB, giving (−20+60)/60 ≈ 0.667.
    /// Zero, negative, or quieter-than-−60 input gives 0.
    /// </summary>
    private static double Level(double amplitude)=>amplitude<=0?0:Math.Clamp((20*Math.Log10(amplitude)+60)/60,0,1);
    private string Db(double value)=>_available?(value<=0?"−∞":(20*Math.Log10(value)).ToString("0.0",CultureInfo.InvariantCulture)):"—";
    protected override void OnRender(DrawingContext dc)
    {
        double height=Math.Max(40,ActualHeight-112), x=ActualWidth/2-35;
        Text(dc,"L",x+0,0);Text(dc,"R",x+30,0);
        for(int c=0;c<2;c++)
        {
            double v=c==0?_displayL:_displayR;
            for(int i=0;i<30;i++)
            {
                // The top three segments are red and the next six are amber.
                Brush brush=i>=27?Red:i>=21?Amber:Green;
                // Segment i is lit when v*30 ≥ i+1, so v = 0.5 lights segments 0–14. Unlit
                // segments stay faintly visible at 13% opacity.
                dc.PushOpacity(v*30>=i+1?1:.13);
                dc.DrawRectangle(brush,null,new Rect(x+c*34,24+height-(i+1)*height/30,25,Math.Max(2,height/30-2)));
                dc.Pop();
            }
            var r=(c==0?_rmsL:_rmsR);var rmsY=Level(r);
            if(_available&&rmsY>0)dc.DrawRectangle(TryFindResource("Text") as Brush??Brushes.WhiteSmoke,null,new Rect(x+c*34-2,24+height*(1-rmsY),29,3));
        }
        Text(dc,"0",x+65,19);Text(dc,"−30",x+65,height/2+19);Text(dc,"−60",x+65,height+12);
        Text(dc,"PK   "+Db(_peakL)+" / "+Db(_peakR),4,height+39);
        Text(dc,"RMS "+Db(_rmsL)+" / "+Db(_rmsR),4,height+59);
        Text(dc,"dBFS · L / R",4,height+80);
    }
    private void Text(DrawingContext dc,string value,double x,double y)=>dc.DrawText(new FormattedText(value,CultureInfo.InvariantCulture,FlowDirection.LeftToRight,Font,11,TryFindResource("Text2") as Brush??Brushes.LightSteelBlue,VisualTreeHelper.GetDpi(this).PixelsPerDip),new Point(x,y));
}
