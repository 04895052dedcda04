/*
 * Static extension helpers that format numbers with units as culture-dependent text, round times,
 * test quadrants and convert between lists, Emgu matrices and LorvedorChannel data. The filter
 * methods laplace and gaussianBlur take the same path: the channel becomes a float gray image
 * through toMatGrayFloat, an OpenCV filter runs, and cvImageToChannel wraps the result in a new
 * channel. Device type names come from Description attributes, looked up first on DeviceType and
 * then on DeviceTypeHidden. Median, NthOrderStatistic and Partition form a quickselect that
 * reorders the caller's list in place.
 */
using Emgu.CV;
using Emgu.CV.Structure;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace JalveTia {
  public static class ExtensionMethods {
    /// <summary>
    /// Unit.Unknown and any unlisted value give an empty string, just like UnitLess.
    /// </summary>
    public static string toString(this Unit unit) {
      switch (unit) {
        case Unit.Meter: return "m";
        case Unit.Millimeter: return "mm";
        case Unit.UnitLess: return "";
        default: return "";
      }
    }
    /// <summary>
    /// G5 keeps at most five significant digits, so 1234.567 becomes "1234.6". NaN becomes an empty
    /// string so missing values show blank, and the current culture picks the decimal separator.
    /// </summary>
    public static string toString(this double pixelValue) {
      if (Double.IsNaN(pixelValue)) return "";
      return pixelValue.ToString("G5",CultureInfo.CurrentCulture);
    }
    public static string mmString(this double pixelValue) {
      if (Double.IsNaN(pixelValue)) return "";
      return pixelValue.ToString("G5",CultureInfo.CurrentCulture)+Unit.Millimeter.toString();
    }
    /// <summary>
    /// The value is not multiplied by 100, so callers pass a percentage already. With G3, 12.345
    /// becomes "12.3%".
    /// </summary>
    public static string percString(this double value) {
      if (Double.IsNaN(value)) return "";
      return value.ToString("G3",CultureInfo.CurrentCulture)+"%";
    }
    public static string toString(this double pixelValue, Unit unit) {
      if (Double.IsNaN(pixelValue)) return "";
      return pixelValue.ToString("G5",CultureInfo.CurrentCulture)+unit.toString();
    }
    /// <summary>
    /// The float is widened to double for the NaN test, and NaN survives that widening.
    /// </summary>
    public static string toString(this float pixelValue, Unit unit) {
      if (Double.IsNaN(pixelValue)) return "";

      return pixelValue.ToString("G5",CultureInfo.CurrentCulture)+unit.toString();
    }
    /// <summary>
    /// Rounds to the nearest whole second: halfDelta is (10,000,000+1)&gt;&gt;1 = 5,000,000 ticks.
    /// At 7,000,000 ticks into a second, (t+5,000,000) mod 10,000,000 = 2,000,000, so 3,000,000
    /// ticks are added and it reaches the next second. At 3,000,000 ticks, 3,000,000 are taken off.
    /// An exact half rounds up.
    /// </summary>
    public static System.DateTime round(this System.DateTime dateTime) {
      System.TimeSpan d = System.TimeSpan.FromSeconds(1);
      long halfDelta = d.Ticks + 1 >> 1;
      return dateTime.AddTicks(halfDelta - ((dateTime.Ticks + halfDelta) % d.Ticks));
    }
    /// <summary>
    /// Math.Round rounds midpoints to even by default, so with nDigits 0, 2.5 s becomes 2 s and 3.5
    /// s becomes 4 s.
    /// </summary>
    public static TimeSpan roundSec(this TimeSpan span, int nDigits=0) => TimeSpan.FromSeconds(Math.Round(span.TotalSeconds, nDigits));

    /// <summary>
    /// Zero counts as non-negative, so (0,-1) and (5,-3) share a quadrant.
    /// </summary>
    public static bool sameQuadrant(this CaCo a, CaCo b) {
      var xSameSign = (a.x >= 0) == (b.x >= 0);
      var ySameSign = (a.y >= 0) == (b.y >= 0);
      return xSameSign && ySameSign;
    }

    public static bool sameQuadrant(this CaCo a, PointF b) {
      var xSameSign = (a.x >= 0) == (b.X >= 0);
      var ySameSign = (a.y >= 0) == (b.Y >= 0);
      return xSameSign && ySameSign;
    }

    public static bool sameQuadrant(this PointF a, PointF b) {
      var xSameSign = (a.X >= 0) == (b.X >= 0);
      var ySameSign = (a.Y >= 0) == (b.Y >= 0);
      return xSameSign && ySameSign;
    }

    /// <summary>
    /// Needs exactly two values. Any other count throws instead of truncating or padding.
    /// </summary>
    public static PointF toPointF(this List<float> list) {
      if (list.Count!=2) throw new Exception("Cannot create a 2-dim point out of "+list.Count+" values");
      return new PointF(list[0],list[1]);
    }
    public static MCvPoint3D32f toMCvPoint3D32f(this List<float> list) {
      if (list.Count!=3) throw new Exception("Cannot create a 3-dim point out of "+list.Count+" values");
      return new MCvPoint3D32f(list[0],list[1],list[2]);
    }

    /// <summary>
    /// Channels are interleaved along a row of Data. With 3 channels, pixel x=2, channel c=1 sits
    /// in raw column 7.
    /// </summary>
    public static float get(this Matrix<float> mat, int y, int x, int c) {
      int xx = x*mat.NumberOfChannels+c;
      return mat.Data[y,xx];
    }
    public static void set(this Matrix<float> mat, int y, int x, int c, float value) {
      int xx = x*mat.NumberOfChannels+c;
      mat.Data[y,xx] = value;
    }

    /// <summary>
    /// The result gets the source's row, column and channel counts before the copy.
    /// </summary>
    public static Matrix<float> toMyMat(this Emgu.CV.Mat mat) {
      var res = new Matrix<float>(mat.Rows,mat.Cols,mat.NumberOfChannels);
      mat.CopyTo(res);
      return res;
    }

    /// <summary>
    /// First finds the widest text among the first Cols raw entries of every row, so the columns
    /// line up across rows. Then it joins row y, channel c with "; ". Values 1.5 and 10 give width
    /// 3 and "1.5;  10".
    /// </summary>
    public static string toString(this Matrix<float> mat,int y, int c) {
      int w = 0;
      for (int i=0; i<mat.Rows; i++) {
        for (int j=0; j<mat.Cols; j++) {
          w = Math.Max(w,mat.Data[i,j].ToString().Length);
        }
      }

      string res = "";
      for (int x=0; x<mat.Cols; x++) {
        if (res!="") res+="; ";
        int xx = x*mat.NumberOfChannels+c;
        res+=mat.Data[y,xx].ToString().PadLeft(w);
      }

      return res;    
    }

    public static string getName(this DeviceType deviceType) {
      return getName((int)deviceType);
    }
    internal static string getName(this DeviceTypeHidden deviceType) {
      return getName((int)deviceType);
    }
    /// <summary>
    /// Casting to the enum and calling ToString gives the member name when the value is defined,
    /// otherwise the digits. GetMember on the digits finds nothing, so the lookup falls through to
    /// DeviceTypeHidden and finally to the plain decimal number.
    /// </summary>
    private static string getName(int deviceType) {
      var memInfo = typeof(DeviceType).GetMember(((DeviceType)deviceType).ToString());
      if (memInfo!=null && memInfo.Length>0) {
        var attributes = memInfo[0].GetCustomAttributes(typeof(DescriptionAttribute),false);
        if (attributes!=null && attributes.Length>0) {
          return ((DescriptionAttribute)attributes[0]).Description;
        }
      }
      memInfo = typeof(DeviceTypeHidden).GetMember(((DeviceTypeHidden)deviceType).ToString());
      if (memInfo!=null && memInfo.Length>0) {
        var attributes = memInfo[0].GetCustomAttributes(typeof(DescriptionAttribute),false);
        if (attributes!=null && attributes.Length>0) {
          return ((DescriptionAttribute)attributes[0]).Description;
        }
      }

      return deviceType.ToString();
    }

    public static string getNameAndHex(this DeviceType deviceType) {
      return getNameAndHex((int)deviceType);
    }
    internal static string getNameAndHex(this DeviceTypeHidden deviceType) {
      return getNameAndHex((int)deviceType);
    }
    /// <summary>
    /// Same two-step lookup as getName, with the value added as four lowercase hex digits. 4660
    /// gives "(0x1234)" after a description, or "0x1234" alone when no description exists.
    /// </summary>
    private static string getNameAndHex(int deviceType) {
      var memInfo = typeof(DeviceType).GetMember(((DeviceType)deviceType).ToString());
      if (memInfo!=null && memInfo.Length>0) {
        var attributes = memInfo[0].GetCustomAttributes(typeof(DescriptionAttribute),false);
        if (attributes!=null && attributes.Length>0) {
          return "" + ((DescriptionAttribute)attributes[0]).Description + " (0x"+deviceType.ToString("x4")+")";
        }
      }
      memInfo = typeof(DeviceTypeHidden).GetMember(((DeviceTypeHidden)deviceType).ToString());
      if (memInfo!=null && memInfo.Length>0) {
        var attributes = memInfo[0].GetCustomAttributes(typeof(DescriptionAttribute),false);
        if (attributes!=null && attributes.Length>0) {
          return "" + ((DescriptionAttribute)attributes[0]).Description + " (0x"+deviceType.ToString("x4")+")";
        }
      }

      return "0x"+deviceType.ToString("x4");
    }

    /// <summary>
    /// Flattens the image row by row, so a pixel's index is x + y*Cols. This is the layout
    /// toMatGrayUint8 and toMatGrayFloat read back. The new channel gets Unknown id and unit and -1
    /// for two further fields.
    /// </summary>
    public static LorvedorChannel cvImageToChannel(this LorvedorChannel channel, Image<Gray,float> data) {
      try {
      var src = new double[data.Cols*data.Rows];
      int i=0;
      for (int y=0; y<data.Rows; y++) {
        for (int x=0; x<data.Cols; x++) {
          src[i++] = data[y,x].Intensity;
        }
      }
      return new LorvedorChannel(channel,ChannelId.Unknown,data.Cols,data.Rows,
        Unit.Unknown,-1,-1,src,null,null);
      } catch (OutOfMemoryException)  {
        return new LorvedorChannel(null,ChannelId.Unknown,-1,-1,Unit.Unknown,-1,-1,null,null,null);
      }
    }

    /// <summary>
    /// Runs OpenCV's Laplacian with aperture 1, scale 1, delta 0 and replicated borders into 32-bit
    /// float, so negative responses are kept.
    /// </summary>
    public static LorvedorChannel laplace(this LorvedorChannel channel) {
      var mat = toMatGrayFloat(channel);
      Emgu.CV.Mat dst=new Emgu.CV.Mat();
      Emgu.CV.CvInvoke.Laplacian(mat.Mat,dst,Emgu.CV.CvEnum.DepthType.Cv32F, 1, 1,0, Emgu.CV.CvEnum.BorderType.Replicate);
      var res=dst.ToImage<Gray, float>(false);

      return channel.cvImageToChannel(res); 
  }
    /// <summary>
    /// sigmaY is 0, so OpenCV uses sigmaX for both axes. kSize dimensions must be odd, or zero to
    /// derive them from sigma.
    /// </summary>
    public static LorvedorChannel gaussianBlur(this LorvedorChannel channel, Size kSize, double sigmaX) {
      var mat = toMatGrayFloat(channel);
      Emgu.CV.Mat dst=new Emgu.CV.Mat();
      Emgu.CV.CvInvoke.GaussianBlur(mat.Mat,dst,kSize,sigmaX,0, Emgu.CV.CvEnum.BorderType.Replicate);
      var res=dst.ToImage<Gray, float>(false);

      return channel.cvImageToChannel(res); 
    }

    public static Matrix<byte> toMatGrayUint8(this LorvedorChannel channel) {
      Matrix<byte> mat = new Matrix<byte>(channel.yRes,channel.xRes);
      double min = channel.min;
      double max = channel.max;
      // A missing min falls back to 0 and a missing max to min+1, so the scaling below never
      // divides by NaN.
      if (Double.IsNaN(min)) min=0;
      if (Double.IsNaN(max)) max=min+1;
      if (max-min==0) { min = 0; max = min+1; }		// Leerbild
      ReadOnlyCollection<double> cData = channel.data;

      // Color samples hold packed RGB in an int. The gray value is the integer mean of the three
      // bytes: 0x00FF8000 gives (255+128+0)/3 = 127.
      if (channel.id==ChannelId.Color) {
        for (int y=0; y<channel.yRes; y++) {
          for (int x=0; x<channel.xRes; x++) {
            int v = (int)cData[x+y*channel.xRes];
            mat.Data[y,x] = (byte)(((((v&0x00ff0000)>>16)+((v&0x0000ff00)>>8)+(v&0xff))/3));
          }
        }
      } else {
        for (int y=0; y<channel.yRes; y++) {
          for (int x=0; x<channel.xRes; x++) {
            // Scaling of min..max onto 0..255. With min 10 and max 20, a value of 15 gives
            // 5*255/10 = 127.
            mat.Data[y,x] = (byte)((cData[x+y*channel.xRes]-min)*255/(max-min));
          }
        }
      }

      return mat;
    }
    /// <summary>
    /// Unlike toMatGrayUint8, values are copied unscaled. Color samples get the same integer RGB
    /// mean.
    /// </summary>
    public static Emgu.CV.Image<Gray,float> toMatGrayFloat(this LorvedorChannel channel) {
      Emgu.CV.Image<Gray,float> mat = new Emgu.CV.Image<Gray,float>(channel.xRes,channel.yRes);
      double max = channel.max;
      double min = channel.min;
      ReadOnlyCollection<double> cData = channel.data;

      for (int y=0; y<channel.yRes; y++) {
        for (int x=0; x<channel.xRes; x++) {
          if (channel.id==ChannelId.Color) {
            int v = (int)cData[x+y*channel.xRes];
            mat[y,x] = new Gray((((((v&0x00ff0000)>>16)+((v&0x0000ff00)>>8)+(v&0xff))/3)));
          } else {
            mat[y,x] = new Gray(cData[x+y*channel.xRes]);
          }
        }
      }

      return mat;
    }
    /// <summary>
    /// Only the type's simple Name is matched, so nullable wrappers and all other types give "?".
    /// </summary>
    public static string getDescription(this System.Type type) {
      switch (type.Name) {
        case "Byte": case "SByte":
        case "UInt16": case "Int16":
        case "UInt32": case "Int32":
        case "UInt64": case "Int64":
          return "number (integral, "+type.Name+")";
        case "Single": case "Double": case "Decimal":
          return "number (real number, "+type.Name+")";
        case "Boolean":
          return "bool (true, false)";
        case "DateTime":
          return "date and time ("+type.Name+")";
        case "Char":
          return "character ("+type.Name+")";
        case "String":
          return "text ("+type.Name+")";
        default:
          return "?";
      }
    }

    /// <summary>
    /// Lomuto partition; when rnd is given, a random pivot is swapped to the end first. Afterwards
    /// [start..result-1] ≤ pivot, the pivot is at result, and the rest is greater. With [3,1,2],
    /// pivot 2: 1 moves to index 0, then the pivot swaps into index 1, giving [1,2,3] and returning
    /// 1.
    /// </summary>
    private static int Partition<T>(this IList<T> list, int start, int end, Random rnd = null) where T : IComparable<T>{
      if(rnd != null)
         list.Swap(end, rnd.Next(start, end + 1));

      var pivot = list[end];
      int lastLow = start - 1;
      for(int i = start; i < end; i++) {
        if(list[i].CompareTo(pivot) <= 0)
          list.Swap(i, ++lastLow);
      }
      list.Swap(end, ++lastLow);
      return lastLow;
    }

    /// <summary>
    /// n is zero-based and the list is reordered in place. Without rnd the last element of each
    /// range is the pivot, so already sorted input needs quadratic work.
    /// </summary>
    public static T NthOrderStatistic<T>(this IList<T> list, int n, Random rnd=null) where T : IComparable<T> {
      return NthOrderStatistic<T>(list, n, 0, list.Count - 1, rnd);
    }

    private static T NthOrderStatistic<T>(this IList<T> list, int n, int start, int end, Random rnd) where T : IComparable<T> {
      // Each pass keeps only the side that holds index n, until a pivot lands exactly there.
      while(true) {
        var pivotIndex = list.Partition(start, end, rnd);
        if (pivotIndex==n) return list[pivotIndex];
        if(n < pivotIndex)
          end = pivotIndex - 1;
        else
          start = pivotIndex + 1;
      }
    }
    public static void Swap<T>(this IList<T> list, int i, int j) {
      if(i == j) return;
      var tmp = list[i];
      list[i] = list[j];
      list[j] = tmp;
    }
    /// <summary>
    /// For an even count this is the lower middle: with 4 elements, index 1, the second smallest.
    /// </summary>
    public static T Median<T>(this IList<T> list) where T : IComparable<T> {
      return NthOrderStatistic(list, (list.Count-1)/2);
    }
  }
}
