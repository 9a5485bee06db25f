/*
 * Searches articles, turns them into shelf price label text, lays the labels out on a page, draws
 * or previews them, and records which were printed. Search returns hits that carry the latest
 * print time for each label type. Frase builds each hit's text lines and Styles builds the
 * matching per-line styles, paired by index. DrawPage fits a grid of cells with Layout, sizes
 * fonts with FitPts and draws each planned label through DrawLines; Preview renders the same page
 * as a grayscale bitmap. Active is shared static state: when set, it replaces both lines and
 * styles for every label type.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;

namespace FenlaLor;

public static class LabelCore
{
    /// <summary>
    /// When non-null, Frase and Styles both read from this design and the type is ignored; its
    /// lines and styles must match in count, because DrawLines pairs line i with style i.
    /// </summary>
    public static LabelDesign Active;
    /// <summary>
    /// Converts millimetres to hundredths of an inch (100/25.4), the page unit Preview uses; 100 mm
    /// becomes about 393.7 units.
    /// </summary>
    public const float MM=3.937008f;

    /// <summary>
    /// Any type other than arg, mayoreo or oferta, including null, falls through to the normal
    /// list, so the result is never empty. Only that list has the two multi-row formats.
    /// </summary>
    public static List<LpSpec> Specs(string tipo)
    {
        List<LpSpec> L=new List<LpSpec>();
        if(tipo=="arg")
        {
            L.Add(new LpSpec("arg","ARG1","阿根廷 100x60",100,60,2,4));
            L.Add(new LpSpec("arg","ARG2","阿根廷 70x40",70,40,3,7));
            L.Add(new LpSpec("arg","ARG3","阿根廷 50x30",50,30,4,10));
        }
        else if(tipo=="mayoreo")
        {
            L.Add(new LpSpec("mayoreo","W1","批发 100x60",100,60,2,4));
            L.Add(new LpSpec("mayoreo","W2","批发 70x40",70,40,3,7));
            L.Add(new LpSpec("mayoreo","W3","批发 50x30",50,30,4,10));
        }
        else if(tipo=="oferta")
        {
            L.Add(new LpSpec("oferta","P1","促销 100x60",100,60,2,4));
            L.Add(new LpSpec("oferta","P2","促销 70x40",70,40,3,7));
            L.Add(new LpSpec("oferta","P3","促销 50x30",50,30,4,10));
        }
        else
        {
            L.Add(new LpSpec("normal","N1","普通 100x60",100,60,2,4));
            L.Add(new LpSpec("normal","N2","普通 70x40",70,40,3,7));
            L.Add(new LpSpec("normal","N3","普通 50x30",50,30,4,10));
            L.Add(new LpSpec("normal","N4","普通 · 两排 (2行)",95,132,2,2));
            L.Add(new LpSpec("normal","N5","普通 · 三排 (3行)",95,88,2,3));
        }
        return L;
    }

    /// <summary>
    /// Clamps the index instead of throwing: -1 gives the first format and an index past the end
    /// gives the last; L.Count-1 is at least 0 because Specs never returns an empty list.
    /// </summary>
    public static LpSpec Spec(string tipo,int idx)
    {
        List<LpSpec> L=Specs(tipo);
        if(idx<0)idx=0; if(idx>=L.Count)idx=L.Count-1;
        return L[idx];
    }

    /// <summary>
    /// Price per kilogram, rounded to two decimals, for example 45 / 0.5 = 90.00. It is 0 when the
    /// weight is unknown, which avoids dividing by zero.
    /// </summary>
    public static decimal RefKg(decimal price,decimal volPeso)
    {
        if(volPeso<=0)return 0;
        return Math.Round(price/volPeso,2);
    }

    /// <summary>
    /// Falls back from the Spanish name to the Chinese name, then to the article id, so a label
    /// never prints a blank name.
    /// </summary>
    public static string NameOf(LpHit h)
    {
        string n=(h.Name??"").Trim();
        if(n=="")n=(h.NameCN??"").Trim();
        if(n=="")n=h.Aid;
        return n;
    }

    /// <summary>
    /// The barcode if present, otherwise the article id.
    /// </summary>
    public static string CodeOf(LpHit h,LpCfg cfg)
    {
        string b=(h.Bar??"").Trim();
        return b!=""?b:h.Aid;
    }

    public static string Amt(string cur,string val,string before)
    {
        // Places the currency symbol first only when before is "1" (for example "$ 12.50"); any
        // other value gives "12.50 $".
        return before=="1"?cur+" "+val:val+" "+cur;
    }

    /// <summary>单位价格行：「PRECIO POR 10 g/ml」「PRECIO POR KG/LITRO」或「PRECIO POR UNIDAD」。</summary>
    public static string UnitLine(LpHit h,decimal gross,string cur,string before="1")
    {
        // Upper-casing makes the liquid test case-insensitive; liq only switches the wording
        // between ml/LITRO and g/KG.
        string u=(h.Unidad??"").Trim().ToUpperInvariant();
        bool liq=u.Contains("LITRO")||u.Contains("ML")||u.Contains("CC")||u=="L"||u=="LT";
        if(h.VolPeso>0)
        {
            // VolPeso is in kilograms, so g is grams. A pack of 40 g (0.04) priced 12 gives
            // 12/40*10 = 3.00 per 10 g. A pack of 0.5 priced 45 gives 90.00 per KG.
            decimal g=h.VolPeso*1000m;
            if(g<=50&&g>0)return "PRECIO POR 10 "+(liq?"ml":"g")+": "+Amt(cur,Store.MoneyNum(Math.Round(gross/g*10,2)),before);
            return "PRECIO POR "+(liq?"LITRO":"KG")+": "+Amt(cur,Store.MoneyNum(Math.Round(gross/h.VolPeso,2)),before);
        }
        return "PRECIO POR UNIDAD: "+Amt(cur,Store.MoneyNum(gross),before);
    }

    /// <summary>阿根廷标：5 行固定结构。</summary>
    public static List<string> FraseArg(LpHit h,LpCfg cfg)
    {
        // Five lines whose order matches the five "A" styles: name, price, price without national
        // taxes, unit price, code.
        var L=new List<string>();
        string cur=cfg.BilleteSym;
        decimal gross=h.PD;
        L.Add(NameOf(h));
        L.Add(Amt(cur,Store.MoneyNum(gross),cfg.Before));
        L.Add("PRECIO SIN IMPUESTOS NACIONALES: "+Amt(cur,Store.MoneyNum(h.NetPrice(gross)),cfg.Before));
        L.Add(UnitLine(h,gross,cur,cfg.Before));
        L.Add("COD. "+CodeOf(h,cfg));
        return L;
    }

    public static List<string> Frase(LpHit h,LpSpec sp,LpCfg cfg)
    {
        // The active design takes priority over the spec's own type.
        if(Active!=null)return Active.Lines(h,cfg);
        if(sp.Tipo=="arg")return FraseArg(h,cfg);
        var L=new List<string>();
        string name=NameOf(h),code=CodeOf(h,cfg);
        string cur=cfg.BilleteSym;
        string unidad=(h.Unidad??"").Trim();
        // An empty unit is shown as UNIDAD so the unit line is never blank.
        if(unidad=="")unidad="UNIDAD";

        // Five lines matching the "W" styles; index 2, the wholesale price, gets the largest
        // multiplier (0.25).
        if(sp.Tipo=="mayoreo")
        {
            L.Add("PRODUCTO: "+name);
            L.Add("CODIGO: "+code);
            L.Add("POR MAYOREO: "+Amt(cur,Store.MoneyNum(h.PM),cfg.Before));
            L.Add("PRECIO POR UNIDAD: "+Amt(cur,Store.MoneyNum(h.PD),cfg.Before)+"   CANT. MIN: "+Num(h.Bulk));
            L.Add("UNIDAD: "+unidad.ToUpperInvariant()+(h.VolPeso>0?"   "+Num(h.VolPeso)+" KG":""));
        }
        else if(sp.Tipo=="oferta")
        {
            L.Add("OFERTA");
            L.Add("PRODUCTO: "+name);
            L.Add("CODIGO: "+code);
            L.Add("PRECIO OFERTA: "+Amt(cur,Store.MoneyNum(h.PO),cfg.Before));
            L.Add("PRECIO NORMAL: "+Amt(cur,Store.MoneyNum(h.PD),cfg.Before));
            L.Add("VIGENCIA: "+DdMm(h.FechaCad));
            L.Add("UNIDAD: "+unidad.ToUpperInvariant()+(h.VolPeso>0?"   "+Num(h.VolPeso)+" KG":""));
            // The per-kg value is computed from the offer price; without a weight the offer price
            // itself is shown.
            L.Add("PRECIO POR KG: "+Amt(cur,Store.MoneyNum(h.VolPeso>0?RefKg(h.PO,h.VolPeso):h.PO),cfg.Before));
        }
        else
        {
            // Five lines matching the default styles; with no weight the last line is the bare
            // text PRECIO POR UNIDAD with no amount.
            L.Add("PRODUCTO: "+name);
            L.Add("CODIGO: "+code);
            L.Add("PRECIO: "+Amt(cur,Store.MoneyNum(h.PD),cfg.Before));
            L.Add("UNIDAD: "+unidad.ToUpperInvariant());
            L.Add(h.VolPeso>0?"PRECIO POR KG: "+Amt(cur,Store.MoneyNum(RefKg(h.PD,h.VolPeso)),cfg.Before):"PRECIO POR UNIDAD");
        }
        return L;
    }

    public static List<string> Lines(LpHit h,string tipo)
    {
        // Uses the type's first format and a fresh LpCfg rather than LpCfg.Load, so the text can
        // differ from what DrawPage prints.
        return Frase(h,Spec(tipo,0),new LpCfg());
    }

    public static string Num(decimal d)
    {
        // Whole numbers print with no decimals and other values with up to two, always with a dot:
        // 2 gives "2" and 2.50 gives "2.5".
        if(d==Math.Floor(d))return d.ToString("0",System.Globalization.CultureInfo.InvariantCulture);
        return d.ToString("0.##",System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Gives "" for blank input and the trimmed original text when TryParse (current culture)
    /// fails, so an unparsable date is still shown.
    /// </summary>
    public static string DdMm(string s)
    {
        if(s==null||s.Trim()=="")return "";
        DateTime d;
        if(!DateTime.TryParse(s,out d))return s.Trim();
        return d.ToString("dd/MM",System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Mul is a fraction of the cell height used as the point size. Banner draws white text on a
    /// black box. Strike draws a line through the text.
    /// </summary>
    public struct Lpl
    {
        public float Mul;
        public bool Bold,Banner,Strike;
        public System.Drawing.StringAlignment Align;
        public Lpl(float mul,bool bold,System.Drawing.StringAlignment align,bool banner,bool strike)
        {
            Mul=mul;Bold=bold;Align=align;Banner=banner;Strike=strike;
        }
    }

    /// <summary>
    /// Only the first letter of the code chooses the set; an empty code counts as "N", and any
    /// letter other than A, W or P gets the default five-line set.
    /// </summary>
    public static List<Lpl> Styles(string cod)
    {
        if(Active!=null)return Active.Styles();
        var A=System.Drawing.StringAlignment.Center;
        var L=new List<Lpl>();
        string c=cod.Length>0?cod.Substring(0,1):"N";
        if(c=="A")
        {
            // 阿根廷标 5 行：0 品名 / 1 价格 / 2 税前 / 3 单位价 / 4 条码
            L.Add(new Lpl(0.11f,true,A,false,false));
            L.Add(new Lpl(0.23f,true,A,false,false));
            L.Add(new Lpl(0.072f,false,A,false,false));
            L.Add(new Lpl(0.072f,false,A,false,false));
            L.Add(new Lpl(0.072f,false,A,false,false));
        }
        else if(c=="W")
        {
            L.Add(new Lpl(0.125f,true,A,false,false));
            L.Add(new Lpl(0.08f,false,A,false,false));
            L.Add(new Lpl(0.25f,true,A,false,false));
            L.Add(new Lpl(0.08f,false,A,false,false));
            L.Add(new Lpl(0.08f,false,A,false,false));
        }
        else if(c=="P")
        {
            L.Add(new Lpl(0.08f,true,A,true,false));
            L.Add(new Lpl(0.115f,true,A,false,false));
            L.Add(new Lpl(0.075f,false,A,false,false));
            L.Add(new Lpl(0.205f,true,A,false,false));
            L.Add(new Lpl(0.075f,false,A,false,true));
            L.Add(new Lpl(0.075f,false,A,false,false));
            L.Add(new Lpl(0.075f,false,A,false,false));
            L.Add(new Lpl(0.075f,false,A,false,false));
        }
        else
        {
            L.Add(new Lpl(0.13f,true,A,false,false));
            L.Add(new Lpl(0.082f,false,A,false,false));
            L.Add(new Lpl(0.26f,true,A,false,false));
            L.Add(new Lpl(0.082f,false,A,false,false));
            L.Add(new Lpl(0.082f,false,A,false,false));
        }
        return L;
    }

    /// <summary>
    /// The offer layout puts its name at index 1 because index 0 is the banner. The name line gets
    /// extra height: 2.2× in FitPts and 2.05× in DrawLines.
    /// </summary>
    static int NameIdx(string cod)
    {
        if(cod.Length>0&&cod[0]=='P')return 1;
        return 0;
    }

    /// <summary>
    /// Line-height factor per point of font size, used by FitPts when checking whether the stack
    /// fits the cell.
    /// </summary>
    const float STACK=1.12f;

    // ---------- 排版 ----------

    public static bool Layout(float pageW,float pageH,LpSpec sp,
        out float cw,out float ch,out float x0,out float y0)
    {
        return Layout(pageW,pageH,sp.W,sp.H,sp.Cols,sp.Rows,out cw,out ch,out x0,out y0);
    }

    /// <summary>
    /// Applies a 10 mm margin on each side and shrinks the cells by one shared factor, keeping
    /// their shape, until the grid fits. Example on 827x1169 with 100x60 mm, 2 columns and 4 rows:
    /// w is about 748.3 and 787.4 is too wide, so scale is about 0.950. That gives cw 374.2, ch
    /// 224.5, x0 39.4 and y0 about 135.5.
    /// </summary>
    public static bool Layout(float pageW,float pageH,int wmm,int hmm,int cols,int rows,
        out float cw,out float ch,out float x0,out float y0)
    {
        float MARGIN=10*MM; // 10 mm 页边
        float w=pageW-2*MARGIN,h=pageH-2*MARGIN;
        cw=wmm*MM;ch=hmm*MM;
        // If the margins leave no room, the whole page is used instead.
        if(w<=0)w=pageW;if(h<=0)h=pageH;
        float scale=1;
        if(cw*cols>w)scale=Math.Min(scale,w/(cw*cols));
        if(ch*rows>h)scale=Math.Min(scale,h/(ch*rows));
        cw*=scale;ch*=scale;
        x0=(pageW-cw*cols)/2;
        y0=(pageH-ch*rows)/2;
        if(x0<0)x0=0;if(y0<0)y0=0;
        // Fails when a cell would be 2 units or less, and DrawPage then draws nothing.
        return cw>2&&ch>2;
    }

    public static System.Drawing.RectangleF SlotRect(LpSpec sp,LpPlan plan,int slot,float cw,float ch,float x0,float y0)
    {
        // Slots fill row by row: with 2 columns, slot 3 is column 1, row 1.
        int col=slot%sp.Cols,srow=slot/sp.Cols;
        return new System.Drawing.RectangleF(x0+col*cw,y0+srow*ch,cw,ch);
    }

    // ---------- 渲染 ----------

    public static int DrawPage(System.Drawing.Graphics g,LpSpec sp,LpPlan plan,List<LpHit> labels,
        int pageIndex,float pageW,float pageH,bool guideLines,bool screen)
    {
        int drawn=0;
        float cw,ch,x0,y0;
        // A failed layout returns 0 drawn before any fonts or pens are created.
        if(!Layout(pageW,pageH,sp,out cw,out ch,out x0,out y0))return 0;

        // Only screen rendering gets antialiasing and a white background; printing keeps the
        // device defaults.
        if(screen)
        {
            g.TextRenderingHint=System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            g.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.Clear(System.Drawing.Color.White);
        }

        // The config is loaded once per page and shared by every label on it.
        LpCfg cfg=LpCfg.Load();
        List<Lpl> st=Styles(sp.Cod);
        int nIdx=NameIdx(sp.Cod);
        // One font size per style line, derived from the cell height.
        float[] sizes=FitPts(st,ch,nIdx);
        System.Drawing.Font[] fonts=new System.Drawing.Font[sizes.Length];
        System.Drawing.Pen border=null,strike=null;
        try
        {
            for(int i=0;i<sizes.Length;i++)
            {
                var fs=st[i].Bold?System.Drawing.FontStyle.Bold:System.Drawing.FontStyle.Regular;
                fonts[i]=new System.Drawing.Font("Microsoft YaHei",sizes[i],fs,System.Drawing.GraphicsUnit.Point);
            }
            if(guideLines)
            {
                // The light dashed guide pen exists only when guideLines is set, and it outlines
                // each slot.
                strike=new System.Drawing.Pen(System.Drawing.Color.FromArgb(185,185,185),0.6f);
                strike.DashStyle=System.Drawing.Drawing2D.DashStyle.Dash;
            }
            // The pen width grows with the cell height, with a minimum of 0.7; it is passed to
            // DrawLines as the pen for strike-through lines.
            border=new System.Drawing.Pen(System.Drawing.Color.Black,Math.Max(0.7f,ch*0.01f));

            // Scans every planned label and keeps those on this page; labels must be indexed the
            // same way as plan. Slots outside the page's capacity are skipped rather than drawn
            // off-grid.
            for(int i=0;i<plan.Total;i++)
            {
                if(plan.PageOf(i)!=pageIndex)continue;
                int slot=plan.SlotOf(i);
                if(slot<0||slot>=sp.PerPage)continue;
                var r=SlotRect(sp,plan,slot,cw,ch,x0,y0);
                if(guideLines&&strike!=null)
                {
                    g.DrawRectangle(strike,r.X,r.Y,r.Width,r.Height);
                }
                var lines=Frase(labels[i],sp,cfg);
                DrawLines(g,r,lines,st,fonts,NameIdx(sp.Cod),border);
                drawn++;
            }
        }
        finally
        {
            // Fonts and pens are released even if drawing throws; dispose errors are swallowed so
            // the remaining handles are still released.
            for(int i=0;i<fonts.Length;i++)
            {
                if(fonts[i]!=null)try{fonts[i].Dispose();}catch{}
            }
            if(strike!=null)strike.Dispose();
            if(border!=null)border.Dispose();
        }
        return drawn;
    }

    /// <summary>
    /// Each size starts at max(4.5, cellH*Mul). If the stacked height (size*STACK, with the name
    /// line counted 2.2×) exceeds 90% of the cell, every size shrinks by the same ratio, possibly
    /// below 4.5. Example with default styles and ch 224.5: sizes 29.2/18.4/58.4/18.4/18.4 stack to
    /// about 199.1, under the budget of 202.1, so they are unchanged.
    /// </summary>
    static float[] FitPts(List<Lpl> st,float cellH,int nameIdx)
    {
        int n=st.Count;
        float[] pts=new float[n];
        for(int i=0;i<n;i++)pts[i]=Math.Max(4.5f,cellH*st[i].Mul);
        float budget=cellH*0.90f,sum=0;
        for(int i=0;i<n;i++)sum+=pts[i]*STACK*(i==nameIdx?2.2f:1f);
        if(sum>budget&&sum>0)
        {
            float k=budget/sum;
            for(int i=0;i<n;i++)pts[i]*=k;
        }
        return pts;
    }

    /// <summary>
    /// Draws the lines stacked and vertically centred in r, then returns the height of the stack;
    /// MeasureHeight relies on that return value.
    /// </summary>
    static float DrawLines(System.Drawing.Graphics g,System.Drawing.RectangleF r,List<string> lines,
        List<Lpl> st,System.Drawing.Font[] fonts,int nameIdx,System.Drawing.Pen strike)
    {
        int n=lines.Count;
        // Keeps 5% padding on each side and at top and bottom.
        float pad=r.Width*0.05f,pady=r.Height*0.05f;
        float w=r.Width-2*pad,h=r.Height-2*pady;
        float[] line=new float[n];
        float total=0;
        for(int i=0;i<n;i++)
        {
            // Line height comes from the font's height on g, or 10 when there is no font; the name
            // line gets 2.05× and the others 1.1×.
            float hh=i<fonts.Length&&fonts[i]!=null?fonts[i].GetHeight(g):10;
            line[i]=hh*(i==nameIdx?2.05f:1.1f);
            total+=line[i];
        }
        // Squeezes the line boxes proportionally to fit; the fonts themselves are only shrunk
        // later, one line at a time.
        if(total>h&&total>0)
        {
            float kk=h/total;
            for(int i=0;i<n;i++)line[i]*=kk;
            total=h;
        }
        float y=r.Y+(r.Height-total)/2;
        using(var fmt=new System.Drawing.StringFormat())
        {
            fmt.Trimming=System.Drawing.StringTrimming.EllipsisCharacter;
            fmt.FormatFlags=System.Drawing.StringFormatFlags.NoClip;
            fmt.LineAlignment=System.Drawing.StringAlignment.Center;
            for(int i=0;i<n;i++)
            {
                // Lines with no matching style or font are skipped, so extra lines from Frase are
                // not drawn.
                if(i>=st.Count||fonts[i]==null)continue;
                var box=new System.Drawing.RectangleF(r.X+pad,y,w,line[i]);
                fmt.Alignment=st[i].Align;
                // A line that does not fit its box whole is drawn smaller, that line only, instead
                // of being cut with an ellipsis.
                var fi=fonts[i];
                // Compares the characters that fit the box with those that fit an unlimited
                // height. While they differ, the font shrinks by 8%, stopping at 2 points.
                // Intermediate fonts are disposed but fonts[i] is kept for the caller.
                for(int fit,inBox,all;fi.Size>2f;)
                {
                    g.MeasureString(lines[i],fi,box.Size,fmt,out fit,out inBox);
                    g.MeasureString(lines[i],fi,new System.Drawing.SizeF(w,100000f),fmt,out fit,out all);
                    if(inBox>=all)break;
                    var sm=new System.Drawing.Font(fi.FontFamily,fi.Size*0.92f,fi.Style,fi.Unit);
                    if(fi!=fonts[i])fi.Dispose();
                    fi=sm;
                }
                // The banner fills the whole line box black and draws the text in white on top.
                if(st[i].Banner)
                {
                    using(var bb=new System.Drawing.SolidBrush(System.Drawing.Color.Black))
                    {
                        g.FillRectangle(bb,box);
                    }
                    using(var wb=new System.Drawing.SolidBrush(System.Drawing.Color.White))
                    {
                        g.DrawString(lines[i],fi,wb,box,fmt);
                    }
                }
                else
                {
                    g.DrawString(lines[i],fi,System.Drawing.Brushes.Black,box,fmt);
                    if(st[i].Strike)
                    {
                        // Measured without the format, so the strike width follows the text's
                        // natural width.
                        var sz2=g.MeasureString(lines[i],fi);
                        float tw=Math.Min(sz2.Width,w);
                        // The strike line is centred horizontally and capped at the usable width,
                        // so it is not struck past the box.
                        float sx=box.X+(w-tw)/2,sy=box.Y+line[i]/2;
                        g.DrawLine(strike,sx,sy,sx+tw,sy);
                    }
                }
                // Disposes only the shrunken copy made for this line.
                if(fi!=fonts[i])fi.Dispose();
                y+=line[i];
            }
        }
        return total;
    }

    /// <summary>
    /// Draws the label into a cell at g's origin, using the same fonts and fitting as DrawPage, and
    /// returns the stacked text height.
    /// </summary>
    public static float MeasureHeight(System.Drawing.Graphics g,LpHit h,LpSpec sp,float cellW,float cellH)
    {
        LpCfg cfg=LpCfg.Load();
        var st=Styles(sp.Cod);
        float[] sizes=FitPts(st,cellH,NameIdx(sp.Cod));
        System.Drawing.Font[] fonts=new System.Drawing.Font[sizes.Length];
        var pen=new System.Drawing.Pen(System.Drawing.Color.Black,0.7f);
        try
        {
            for(int i=0;i<sizes.Length;i++)
            {
                var fs=st[i].Bold?System.Drawing.FontStyle.Bold:System.Drawing.FontStyle.Regular;
                fonts[i]=new System.Drawing.Font("Microsoft YaHei",sizes[i],fs,System.Drawing.GraphicsUnit.Point);
            }
            var r=new System.Drawing.RectangleF(0,0,cellW,cellH);
            return DrawLines(g,r,Frase(h,sp,cfg),st,fonts,NameIdx(sp.Cod),pen);
        }
        finally
        {
            for(int i=0;i<fonts.Length;i++)
            {
                if(fonts[i]!=null)try{fonts[i].Dispose();}catch{}
            }
            pen.Dispose();
        }
    }

    /// <summary>
    /// Each "?" is bound in the order of args. Each row has cols strings: null for database NULL,
    /// invariant-culture text otherwise, and null for columns past FieldCount.
    /// </summary>
    static List<string[]> Rows(string sql,int cols,List<object> args)
    {
        var L=new List<string[]>();
        using(var c=Db.Open())
        using(var cmd=new OdbcCommand(sql,c))
        {
            foreach(var a in args)cmd.Parameters.AddWithValue("?",a);
            using(var r=cmd.ExecuteReader())
            {
                while(r.Read())
                {
                    var row=new string[cols];
                    for(int i=0;i<cols&&i<r.FieldCount;i++)
                        row[i]=r.IsDBNull(i)?null:Convert.ToString(r.GetValue(i),System.Globalization.CultureInfo.InvariantCulture);
                    L.Add(row);
                }
            }
        }
        return L;
    }

    /// <summary>
    /// err is empty on success. On any exception it holds the message, and the hits collected so
    /// far are still returned.
    /// </summary>
    public static List<LpHit> Search(string f1,string f2,string provId,string claseId,string key,out string err)
    {
        err="";
        var list=new List<LpHit>();
        try
        {
            var sb=new System.Text.StringBuilder();
            var args=new List<object>();
            // Seventeen columns whose order must match t[0]..t[16] below.
            sb.Append("SELECT a.ArticuloID, IFNULL(a.CodigoBarra,''), IFNULL(a.NombreES,''), IFNULL(a.NombreCN,''), ");
            sb.Append("CONVERT(a.PrecioDetalle,CHAR), CONVERT(a.PrecioMayor,CHAR), CONVERT(a.PrecioOferta,CHAR), ");
            sb.Append("IFNULL(CONVERT(a.FechaModificado,CHAR),''), IFNULL(CONVERT(a.FechaCaducada,CHAR),''), ");
            sb.Append("IFNULL(a.UnidadNombre,''), CONVERT(a.CantidadPorUnidad,CHAR), ");
            // The wholesale minimum quantity falls back to units per pack when MayoreoQty is null.
            sb.Append("CONVERT(COALESCE(a.MayoreoQty, a.CantidadPorUnidad),CHAR), CONVERT(a.VolumenPeso,CHAR), ");
            sb.Append("CONVERT(a.Oferta,CHAR), CONVERT(a.ClaseID,CHAR), IFNULL(c.NombreES,''), ");
            // Articles with no class or tax type get 16.
            sb.Append("CONVERT(IFNULL(t.IVA,16),CHAR) ");
            sb.Append("FROM articulo a LEFT JOIN articuloclase c ON c.ClaseID = a.ClaseID LEFT JOIN ivatipo t ON t.IVAID = c.IVAID WHERE 1=1 ");
            // Date bounds are inclusive of whole days: f1 starts at midnight and f2 runs to the
            // last second.
            if(f1!=null&&f1.Trim()!=""){sb.Append("AND a.FechaModificado >= ? ");args.Add(f1.Trim()+" 00:00:00");}
            if(f2!=null&&f2.Trim()!=""){sb.Append("AND a.FechaModificado <= ? ");args.Add(f2.Trim()+" 23:59:59");}
            long pid,cid;
            // Provider and class ids are written into the SQL only after parsing as long. Blank or
            // "0" means no filter, and unparsable text is silently ignored.
            if(provId!=null&&provId.Trim()!=""&&provId.Trim()!="0"&&long.TryParse(provId.Trim(),out pid))sb.Append("AND a.EmpresaID = "+pid+" ");
            if(claseId!=null&&claseId.Trim()!=""&&claseId.Trim()!="0"&&long.TryParse(claseId.Trim(),out cid))sb.Append("AND a.ClaseID = "+cid+" ");
            if(key!=null&&key.Trim()!="")
            {
                // The key is matched as a substring against four columns; four copies are added to
                // line up with the four placeholders.
                string k="%"+key.Trim()+"%";
                sb.Append("AND (a.NombreES LIKE ? OR a.NombreCN LIKE ? OR a.CodigoBarra LIKE ? OR a.ArticuloID LIKE ?) ");
                args.Add(k);args.Add(k);args.Add(k);args.Add(k);
            }
            sb.Append("ORDER BY c.NombreES, a.NombreES, a.ArticuloID LIMIT 500");
            var rows=Rows(sb.ToString(),17,args);
            foreach(var t in rows)
            {
                var h=new LpHit();
                h.Aid=(t[0]??"").Trim();
                h.Bar=(t[1]??"").Trim();
                h.Name=(t[2]??"").Trim();
                h.NameCN=(t[3]??"").Trim();
                // On bad input, ParseDec falls back to 0 for prices and weight, 1 for units per
                // pack and 16 for IVA.
                h.PD=Util.ParseDec(t[4],0);
                h.PM=Util.ParseDec(t[5],0);
                h.PO=Util.ParseDec(t[6],0);
                h.FechaMod=(t[7]??"").Trim();
                h.FechaCad=(t[8]??"").Trim();
                h.Unidad=(t[9]??"").Trim();
                h.CantPU=Util.ParseDec(t[10],1);
                h.BulkMin=Util.ParseDec(t[11],0);
                h.VolPeso=Util.ParseDec(t[12],0);
                // Only an exact "1" marks the article as on offer.
                h.Oferta=(t[13]??"0").Trim()=="1";
                h.ClaseID=(t[14]??"").Trim();
                h.ClaseName=(t[15]??"").Trim();
                h.IvaPct=Util.ParseDec(t[16],16);
                list.Add(h);
            }
            // zcb_etiqueta_print 上次打印记录：按 商品×标品种，取每个组合的最近一次 FechaHora
            if(list.Count>0)
            {
                // Builds one placeholder per hit, capped at 500 to match the search limit.
                var sbIn=new System.Text.StringBuilder();
                var inArgs=new List<object>();
                int n=Math.Min(list.Count,500);
                for(int i=0;i<n;i++)
                {
                    if(i>0)sbIn.Append(",");
                    sbIn.Append("?");
                    inArgs.Add(list[i].Aid??"");
                }
                string sql2="SELECT z.ArticuloID, z.Tipo, CONVERT(MAX(z.FechaHora),CHAR) "
                    +"FROM zcb_etiqueta_print z WHERE z.ArticuloID IN ("+sbIn+") "
                    +"GROUP BY z.ArticuloID, z.Tipo";
                var lr=Rows(sql2,3,inArgs);
                // Ids are matched ignoring case; if an id repeats, the first hit keeps the print
                // times.
                var byAid=new System.Collections.Generic.Dictionary<string,LpHit>(StringComparer.OrdinalIgnoreCase);
                foreach(var h in list)
                {
                    if(!byAid.ContainsKey(h.Aid))byAid[h.Aid]=h;
                }
                foreach(var t in lr)
                {
                    LpHit h;
                    if(byAid.TryGetValue((t[0]??"").Trim(),out h))
                    {
                        string tp=(t[1]??"").Trim();
                        // PrintedAt maps each label type to its latest print time.
                        h.PrintedAt[tp]=(t[2]??"").Trim();
                    }
                }
            }
            return list;
        }
        catch(Exception ex)
        {
            err=ex.Message;
            return list;
        }
    }

    public static List<string[]> Providers(out string err)
    {
        err="";
        try
        {
            // On failure returns an empty list with err set, instead of throwing.
            return Db.Rows("SELECT CONVERT(EmpresaID,CHAR), IFNULL(NombreES,'') FROM proveedor ORDER BY NombreES",2);
        }
        catch(Exception ex){err=ex.Message;return new List<string[]>();}
    }

    public static List<string[]> Clases(out string err)
    {
        err="";
        try
        {
            // Lists only classes that at least one article uses.
            return Db.Rows("SELECT CONVERT(c.ClaseID,CHAR), IFNULL(c.NombreES,'') FROM articuloclase c WHERE EXISTS (SELECT 1 FROM articulo a WHERE a.ClaseID = c.ClaseID) ORDER BY c.NombreES",2);
        }
        catch(Exception ex){err=ex.Message;return new List<string[]>();}
    }

    /// <summary>hiperpos_precio_log 最近 50 条。</summary>
    public static List<string[]> PriceLog(string aid,out string err)
    {
        err="";
        try
        {
            string sql="SELECT Campo, ValorAntes, ValorDespues, CONVERT(EmpleadoID,CHAR), Fuente, CONVERT(FechaHora,CHAR) "
                +"FROM hiperpos_precio_log WHERE ArticuloID=? ORDER BY LogID DESC LIMIT 50";
            // A null id is sent as "", which matches no log rows.
            return Rows(sql,6,new List<object>{aid??""});
        }
        catch(Exception ex){err=ex.Message;return new List<string[]>();}
    }

    /// <summary>保存=同意标签价格：把当前打印这批（Tipo=标品种）写入 zcb_etiqueta_print。
    /// 一批 N 个商品 → N 行（以便下次搜索“上次打印”读到最近一次）。
    /// 事务在调用方负责。返回写入行数。</summary>
    public static int MarkPrinted(OdbcConnection c,OdbcTransaction tx,List<LpHit> items,string tipo,string formato,int cantidad,int empleadoId)
    {
        // Inserts one row per article with the same type, format and quantity. Null hits and empty
        // ids are skipped, and the result sums Db.Exec's counts.
        if(items==null||items.Count==0)return 0;
        int n=0;
        foreach(var h in items)
        {
            if(h==null||h.Aid=="")continue;
            n+=Db.Exec(c,tx,
                "INSERT INTO zcb_etiqueta_print (ArticuloID,Tipo,Formato,Cantidad,EmpleadoID,Fuente,FechaHora) VALUES (?,?,?,?,?,'pc',NOW())",
                h.Aid,tipo,formato,cantidad,empleadoId);
        }
        return n;
    }

    /// <summary>保存是显式操作：开单独的短事务写库（“保存=同意标签价格”）。
    /// items 为空时直接返回 0。err 为空表示成功。</summary>
    public static int SavePrinted(List<LpHit> items,string tipo,string formato,int cantidad,int empleadoId,out string err)
    {
        err="";
        if(items==null||items.Count==0)return 0;
        // Dry run records a description of the batch and returns 0 without opening the database.
        if(Program.DryRun)
        {
            Program.DryRunInfo="LabelPrint.MarkPrinted (dry-run, 未写库): "+items.Count+" 个商品 / "+tipo+" / "+formato+" / 份数 "+cantidad;
            return 0;
        }
        OdbcConnection c=null;OdbcTransaction tx=null;
        try
        {
            // Commits only after every insert succeeds; any failure rolls back the whole batch and
            // returns 0 with err set.
            c=Db.Open();tx=c.BeginTransaction();
            int n=MarkPrinted(c,tx,items,tipo,formato,cantidad,empleadoId);
            tx.Commit();
            return n;
        }
        catch(Exception ex)
        {
            err=ex.Message;
            try{if(tx!=null)tx.Rollback();}catch{}
            return 0;
        }
        finally
        {
            // Releases the transaction and connection whatever happened, swallowing dispose
            // errors.
            try{if(tx!=null)tx.Dispose();}catch{}
            try{if(c!=null)c.Dispose();}catch{}
        }
    }

    // ---------- 预览（灰度位图） ----------

    public static System.Drawing.Bitmap Preview(LpSpec sp,LpPlan plan,List<LpHit> labels,int pageIndex,int pxW)
    {
        // 827x1169 hundredths of an inch is A4. Scale maps it to pxW pixels; for example, 400 px
        // wide gives scale about 0.484 and height 565.
        float pageW=827f,pageH=1169f; // A4 预览页面尺寸（百分之一英寸）
        float scale=pxW/pageW;
        int pxH=(int)Math.Round(pageH*scale);
        if(pxH<1)pxH=1;
        // The colour render is disposed in finally once ToGray has copied it into a new bitmap.
        var bmp=new System.Drawing.Bitmap(pxW,pxH);
        try
        {
            using(var g=System.Drawing.Graphics.FromImage(bmp))
            {
                g.ScaleTransform(scale,scale);
                // Preview always shows guide lines and uses screen rendering.
                DrawPage(g,sp,plan,labels,pageIndex,pageW,pageH,true,true);
            }
            // 转 8bpp 灰度
            return ToGray(bmp);
        }
        finally{bmp.Dispose();}
    }

    /// <summary>
    /// The palette is a gray ramp, so each pixel's index is its intensity. The source is read as
    /// 24-bit BGR and converted with 0.299/0.587/0.114 weights; pure red (255) becomes 76.
    /// </summary>
    static System.Drawing.Bitmap ToGray(System.Drawing.Bitmap src)
    {
        var bmp=new System.Drawing.Bitmap(src.Width,src.Height,System.Drawing.Imaging.PixelFormat.Format8bppIndexed);
        var pal=bmp.Palette;
        for(int i=0;i<256;i++)pal.Entries[i]=System.Drawing.Color.FromArgb(255,i,i,i);
        bmp.Palette=pal;
        System.Drawing.Imaging.BitmapData sd=null,dd=null;
        try
        {
            sd=src.LockBits(new System.Drawing.Rectangle(0,0,src.Width,src.Height),System.Drawing.Imaging.ImageLockMode.ReadOnly,System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            dd=bmp.LockBits(new System.Drawing.Rectangle(0,0,bmp.Width,bmp.Height),System.Drawing.Imaging.ImageLockMode.WriteOnly,System.Drawing.Imaging.PixelFormat.Format8bppIndexed);
            int sstride=sd.Stride,dstride=dd.Stride;
            int h=src.Height,w=src.Width;
            // Copies the whole locked buffer, stride padding included, so row offsets are
            // y*stride.
            byte[] srow=new byte[sstride*h];
            System.Runtime.InteropServices.Marshal.Copy(sd.Scan0,srow,0,srow.Length);
            byte[] dst=new byte[dstride*h];
            for(int y=0;y<h;y++)
            {
                int so=y*sstride,doff=y*dstride;
                for(int x=0;x<w;x++)
                {
                    int b=srow[so+x*3],gg=srow[so+x*3+1],r=srow[so+x*3+2];
                    int gray=(r*299+gg*587+b*114)/1000;
                    dst[doff+x]=(byte)gray;
                }
            }
            System.Runtime.InteropServices.Marshal.Copy(dst,0,dd.Scan0,dst.Length);
            return bmp;
        }
        finally
        {
            // Unlocks both bitmaps even if copying fails.
            try{if(sd!=null)src.UnlockBits(sd);}catch{}
            try{if(dd!=null)bmp.UnlockBits(dd);}catch{}
        }
    }
}
