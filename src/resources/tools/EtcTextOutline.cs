/*
 * Turns a JSON batch of CAD text jobs into one Lisp-style list of glyph outline polylines. Main
 * reads the request and passes each job to Outline. Outline validates the job, resolves a Windows
 * font through FontFace, checks glyph coverage with HasGlyphs, then flattens a GDI+ text path into
 * unit-square coordinates. Each job yields one list entry carrying either "ok" with its contours
 * or an error keyword.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Win32;

/// <summary>
/// CAD text 개체를 Windows 글꼴 윤곽선 polyline으로 변환한다.
/// 원본은 비트맵으로 렌더링하지 않는다.
/// 잘못된 작업 하나가 배치의 다른 텍스트를 중단시키지 않도록 작업 단위로 실패를 표시한다.
/// </summary>
internal sealed class EtcTextOutline
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Disposal follows ownership: a family taken from a private collection is released with that
    /// collection, so Family is disposed directly only when no collection exists.
    /// </summary>
    sealed class Face : IDisposable
    {
        public PrivateFontCollection Collection;
        public FontFamily Family;
        public FontStyle Style;
        public void Dispose(){ if(Collection != null) Collection.Dispose(); else if(Family != null) Family.Dispose(); }
    }
    [DllImport("gdi32.dll", CharSet=CharSet.Unicode, EntryPoint="GetGlyphIndicesW")]
    static extern uint GetGlyphIndices(IntPtr dc, string text, int count, [Out] ushort[] glyphs, uint flags);
    [DllImport("gdi32.dll")] static extern IntPtr SelectObject(IntPtr dc, IntPtr obj);
    [DllImport("gdi32.dll")] static extern bool DeleteObject(IntPtr obj);
    /// <summary>
    /// Normalises names for loose matching, e.g. "Malgun Gothic" becomes "malgungothic".
    /// </summary>
    static string Key(string s){ return s.Replace(" ","").Replace("-","").ToLowerInvariant(); }
    /// <summary>
    /// Returns null for blank names and SHX/SHP shape fonts. A name is located in this order: as an
    /// existing path, in the Windows Fonts folder, or through the HKLM and then HKCU font registry
    /// entries.
    /// </summary>
    static Face FontFace(string name)
    {
        if(string.IsNullOrWhiteSpace(name)) return null;
        string ext=Path.GetExtension(name).ToLowerInvariant(); if(ext==".shx" || ext==".shp") return null;
        string p=File.Exists(name)?Path.GetFullPath(name):null, wanted=Key(Path.GetFileNameWithoutExtension(name));
        if(p==null){
            string d=Environment.GetFolderPath(Environment.SpecialFolder.Fonts), f=Path.Combine(d,Path.GetFileName(name));
            if(File.Exists(f)) p=f;
            else foreach(RegistryKey root in new RegistryKey[]{Registry.LocalMachine, Registry.CurrentUser}){
                RegistryKey key=root.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Fonts");
                try{
                    if(key==null) continue;
                    foreach(string value in key.GetValueNames()){
                        string file=key.GetValue(value) as string; if(file==null) continue;
                        // A registry entry matches if its file stem equals the wanted key or its
                        // display name contains it.
                        if(Key(Path.GetFileNameWithoutExtension(file))!=wanted && !Key(value).Contains(wanted)) continue;
                        string path=Path.IsPathRooted(file)?file:Path.Combine(d,file);
                        if(File.Exists(path)){ p=path; break; }
                    }
                    if(p!=null) break;
                } finally { if(key!=null) key.Dispose(); }
            }
        }
        var face=new Face(); FontStyle[] all={FontStyle.Regular,FontStyle.Bold,FontStyle.Italic,FontStyle.Bold|FontStyle.Italic};
        if(p!=null){
            string e=Path.GetExtension(p).ToLowerInvariant(); if(e!=".ttf" && e!=".ttc" && e!=".otf"){ return null; }
            // Takes the family whose key equals or starts with the wanted key, otherwise the
            // collection's first family.
            face.Collection=new PrivateFontCollection(); face.Collection.AddFontFile(p); FontFamily[] fs=face.Collection.Families;
            if(fs.Length==0) { face.Dispose(); return null; } face.Family=fs[0];
            foreach(FontFamily f in fs) if(Key(f.Name)==wanted || Key(f.Name).StartsWith(wanted)) { face.Family=f; break; }
        } else {
            // A font file that cannot be located is not replaced by a guessed family,
            // since that would silently change the original outline, so fail instead.
            if(ext!="") return null;
            using(InstalledFontCollection col=new InstalledFontCollection()){ foreach(FontFamily f in col.Families)
                if(Key(f.Name)==wanted) { face.Family=new FontFamily(f.Name); break; }}
            if(face.Family==null) return null;
        }
        // Picks the first style the family offers, in the order Regular, Bold, Italic, Bold
        // Italic, so a bold-only font still yields a face.
        foreach(FontStyle st in all) if(face.Family.IsStyleAvailable(st)) { face.Style=st; return face; }
        face.Dispose(); return null;
    }
    /// <summary>
    /// Selects a 16-pixel GDI font into a scratch device context and asks for glyph indices for the
    /// whole string. Any character mapped to 0xFFFF makes the job fail instead of drawing a
    /// fallback box.
    /// </summary>
    static bool HasGlyphs(Face face,string text)
    {
        using(Font font=new Font(face.Family,16f,face.Style,GraphicsUnit.Pixel))
        using(Bitmap bmp=new Bitmap(1,1)) using(Graphics g=Graphics.FromImage(bmp)) {
            IntPtr dc=g.GetHdc(), hf=font.ToHfont(), old=SelectObject(dc,hf);
            try {
                var indices=new ushort[text.Length];
                // Flag 1 asks GDI to mark absent glyphs with 0xFFFF rather than the default glyph.
                if(GetGlyphIndices(dc,text,text.Length,indices,1u)==uint.MaxValue) return false;
                foreach(ushort v in indices) if(v==0xFFFF) return false;
                return true;
            } finally { SelectObject(dc,old); DeleteObject(hf); g.ReleaseHdc(dc); }
        }
    }
    /// <summary>
    /// Invariant culture with up to nine decimals keeps the decimal point a period and drops
    /// trailing zeros, e.g. 0.5 prints as "0.5".
    /// </summary>
    static string Num(double n){ return n.ToString("0.#########",Inv); }
    static string Quote(string s){ return "\"" + s.Replace("\\","\\\\").Replace("\"","\\\"") + "\""; }
    static string Outline(string id,string text,string font,string bigfont,string mode)
    {
        // Error results keep the job id with an empty point list, so the caller can match each
        // entry to its job.
        if(text.Length==0 || text.Length > 512 || text.IndexOf('\0')>=0) return "(" + Quote(id) + " \"invalid-text\" ())";
        if(mode=="Original" && !string.IsNullOrEmpty(bigfont)) return "(" + Quote(id) + " \"bigfont-not-supported\" ())";
        // Malgun mode ignores the job's font and always loads malgun.ttf.
        using(Face face=FontFace(mode=="Malgun"?"malgun.ttf":font))
        {
            if(face==null) return "(" + Quote(id) + " \"font-not-supported\" ())";
            if(!HasGlyphs(face,text)) return "(" + Quote(id) + " \"missing-glyph\" ())";
            using(GraphicsPath path=new GraphicsPath()) using(StringFormat fmt=(StringFormat)StringFormat.GenericTypographic.Clone())
            {
                fmt.FormatFlags|=StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoClip;
                // A 1000-unit em and a 0.25 flattening tolerance give fine line segments before
                // normalisation.
                path.AddString(text,face.Family,(int)face.Style,1000f,new PointF(0,0),fmt);
                path.Flatten(null,0.25f);
                RectangleF bounds=path.GetBounds();
                if(bounds.Width<=0f || bounds.Height<=0f || path.PointCount > 32768) return "(" + Quote(id) + " \"invalid-geometry\" ())";
                var bld=new StringBuilder(); int count=0; PointF[] pts=path.PathPoints; byte[] types=path.PathTypes; bool open=false;
                for(int i=0;i<pts.Length;i++){
                    if(((PathPointType)types[i] & PathPointType.PathTypeMask)==PathPointType.Start) { if(open) bld.Append(") "); bld.Append("("); open=true; count++; }
                    // Points are scaled to the bounding box with Y flipped upward. With Left=10,
                    // Width=200 and X=110, the output X is 0.5. A point on the box's bottom edge
                    // maps to Y=0.
                    bld.Append("(").Append(Num((pts[i].X-bounds.Left)/bounds.Width)).Append(" ").Append(Num((bounds.Bottom-pts[i].Y)/bounds.Height)).Append(") ");
                    // A closing flag ends the current contour, and the next Start point opens a
                    // new one. Count therefore equals the number of contours.
                    if(((PathPointType)types[i] & PathPointType.CloseSubpath)!=0) { bld.Append(") "); open=false; }
                }
                if(open) bld.Append(")");
                return "(" + Quote(id) + " \"ok\" (" + bld + ") " + count.ToString(Inv) + ")";
            }
        }
    }
    /// <summary>
    /// Arguments are the request path and the output path. Exit code 2 means wrong argument count,
    /// 1 means any error outside a job, and 0 means success.
    /// </summary>
    static int Main(string[] args)
    {
        if(args.Length!=2) return 2;
        try {
            var serializer=new JavaScriptSerializer { MaxJsonLength=8*1024*1024 };
            var request=serializer.Deserialize<Dictionary<string,object>>(File.ReadAllText(args[0],Encoding.UTF8));
            string mode=Convert.ToString(request["mode"],Inv); if(mode!="Original" && mode!="Malgun") throw new Exception("Invalid font mode");
            var jobs=(System.Collections.IList)request["jobs"]; if(jobs.Count>256) throw new Exception("Text count exceeds 256"); var sb=new StringBuilder("(\n");
            foreach(object v in jobs){
                var job=(Dictionary<string,object>)v;
                // The id is read outside the per-job try block, so a job without an id fails the
                // whole batch.
                string id=Convert.ToString(job["id"],Inv);
                try {
                    sb.AppendLine(Outline(id,Convert.ToString(job["text"],Inv),Convert.ToString(job["font"],Inv),Convert.ToString(job["bigfont"],Inv),mode));
                } catch { sb.AppendLine("(" + Quote(id) + " \"outline-failed\" ())"); }
            }
            sb.AppendLine(")");
            // ASCII encoding writes any non-ASCII characters in ids as "?".
            File.WriteAllText(args[1],sb.ToString(),Encoding.ASCII);
            Console.WriteLine("OUTLINE_JOBS="+jobs.Count.ToString(Inv)); return 0;
        } catch(Exception ex) { Console.Error.WriteLine(ex.GetType().Name+": "+ex.Message); return 1; }
    }
}
