/*
 * Builds a fixed-size dialog that edits the invoicing settings kept in FactCfg: certificate paths
 * and key password, issuer data and tax defaults, the stamping endpoint and its credentials, mail
 * delivery, the output folder and a public QR domain. The constructor stacks controls down two
 * bordered panels using running y offsets that each helper advances, then calls Load to fill every
 * control from FactCfg. Save writes the controls back, normalizing several values on the way.
 * TestCsd, UploadCsd and Probar each call Save first, so they act on what is on screen, and all of
 * them report through the single lblStatus label.
 */
using System; using System.Net; using System.Drawing; using System.Windows.Forms;
namespace FenlaLor { class FacturaCfgForm : Form {
  /// <summary>
  /// Controls are fields because Load, Save and the action methods read them after the constructor
  /// has built them; tbCer and tbKey are assigned through FileRow's out parameter.
  /// </summary>
  TextBox tbCer,tbKey,tbCsdPwd,tbEmiRfc,tbEmiNom,tbEmiCp,tbSerie,tbCps,tbCu,tbUni,tbIva,tbFacDir; ComboBox cbEmiReg,cbPac,cbAuth,cbUrl; CheckBox ckFolioInd;
  TextBox tbWs,tbAuthHdr,tbUsr,tbPwd; RichTextBox tbTpl; TextBox tbMail; CheckBox ckAdv; TextBox tbSmtpHost,tbSmtpPort,tbSmtpUser,tbSmtpPwd,tbQrUrl; CheckBox ckSsl;
  /// <summary>
  /// The SMTP captions are kept so SetupAdv can hide them together with their input boxes.
  /// </summary>
  Label lSmtp1,lSmtp2,lSmtp3,lSmtp4,lblStatus;

  public FacturaCfgForm(){
      Text = "Configuracion de facturacion"; StartPosition=FormStartPosition.CenterScreen; ClientSize=new Size(1020,870);
    Font=new Font("Microsoft YaHei",10f); FormBorderStyle=FormBorderStyle.FixedDialog; MinimizeBox=false; MaximizeBox=false;
    Label t=new Label(); t.Text="Configuracion de facturacion"; t.Font=new Font("Microsoft YaHei",15f,FontStyle.Bold); t.ForeColor=ZcbTheme.Primary; t.SetBounds(0,6,1020,32); t.TextAlign=ContentAlignment.MiddleCenter; Controls.Add(t);

    // ====== LEFT: signing (CSD + emisor + impuestos) ======
    Panel p1=new Panel(); p1.SetBounds(8,44,500,710); p1.BorderStyle=BorderStyle.FixedSingle; Controls.Add(p1);
    Panel p2=new Panel(); p2.SetBounds(514,44,498,710); p2.BorderStyle=BorderStyle.FixedSingle; Controls.Add(p2);

    // y is the left panel's running top coordinate; Head, HeadHelp, FileRow and the explicit y+=
    // steps move it down row by row, so inserting a row shifts everything below it.
    int y=8;
    HeadHelp(p1,"1)  CSD 证书 (SAT)",ref y,"CSD / 数字证书",
@"CERTIFICADO (CSD)  /  数字证书

CSD = Certificado de Sello Digital (由 SAT 颁发的电子签章证书).
- 在 Facturama 门户为该 RFC 上传过 CSD 后, 开票时由平台用它签名。
- 本页 .cer / .key / 口令 只做本地保存与验证:
   测试证书 = 读取 .cer, 显示 Subject 与有效期 (能马上发现选错证书)。
   上传CSD到Facturama = Facturama 无公开上传接口, 请在其门户上传
   (Archivos > CSD)。

El CSD se administra en el portal; aqui solo se guarda y verifica.");

    FileRow(p1,"CSD .cer:",ref y,out tbCer,"cer");
    FileRow(p1,"CSD .key:",ref y,out tbKey,"key");
    Lbl(p1,"私钥口令:",10,y); tbCsdPwd=Box(p1,130,y,200,true); y+=32;
    Btn(p1,"测试证书",130,y,250,28,delegate{TestCsd();}); y+=40;
    HeadHelp(p1,"2)  开票人 (Emisor)",ref y,"开票人资料 / Emisor",
@"DATOS DEL EMISOR  /  开票人资料

必须与 Facturama 的 Perfil Fiscal 完全一致:
- RFC / Nombre (大写) / Regimen (601...) / C.P. de expedicion
   C.P. 必须是账号里登记过的 Lugar de expedicion。
- Serie: 须在该 sucursal 登记过; 留空 = 用 Facturama 默认系列。
- ClaveProdServ / ClaveUnidad / Unidad: 每条明细用 (01010101 / H87 / PIEZA)。
- IVA tasa (%): 小票价格已含税, 系统自动拆分
   (Subtotal = importe / (1+tasa), IVA = importe - Subtotal)。
- 发票号独立流水 勾选 = 不用小票号当 Folio。");
    Lbl(p1,"RFC:",10,y); tbEmiRfc=Box(p1,130,y,200,false); y+=32;
    Lbl(p1,"名称:",10,y); tbEmiNom=Box(p1,130,y,350,false); y+=32;
    // The catalog holds codes with long descriptions, so the drop-down is widened beyond the
    // 150-pixel box; Save stores only the selected code via CatCode.
    Lbl(p1,"Regimen:",10,y); cbEmiReg=Combo(p1,130,y,150,FacturaData.REGIMEN); cbEmiReg.DropDownWidth=600; Lbl(p1,"邮编 CP:",300,y); tbEmiCp=Box(p1,380,y,100,false); y+=32;
    Lbl(p1,"Serie:",10,y); tbSerie=Box(p1,130,y,80,false);
    Label hs=new Label(); hs.Text="(vacio = serie por defecto de Facturama)"; hs.AutoSize=true; hs.SetBounds(220,y+4,280,24); hs.ForeColor=Color.FromArgb(192,57,43); p1.Controls.Add(hs);
    // The independent-folio checkbox shares the Serie row, which is why y only advances after both
    // are placed.
    ckFolioInd=new CheckBox(); ckFolioInd.Text="发票号独立流水（不显示小票号）"; ckFolioInd.SetBounds(230,y+2,260,24); p1.Controls.Add(ckFolioInd);
    y+=32;
    Lbl(p1,"ClaveProdServ:",10,y); tbCps=Box(p1,130,y,150,false); y+=32;
    Lbl(p1,"ClaveUnidad:",10,y); tbCu=Box(p1,130,y,90,false); Lbl(p1,"Unidad:",235,y); tbUni=Box(p1,300,y,180,false); y+=32;
    // The rate is typed as a percentage: Load shows Tasa*100 and Save divides by 100 before
    // storing.
    Lbl(p1,"IVA tasa (%):",10,y); tbIva=Box(p1,130,y,70,false);
    Label ti=new Label(); ti.Text="16 = 16%. Los precios del ticket YA incluyen IVA (se desglosa)."; ti.AutoSize=true; ti.SetBounds(210,y+4,290,24); ti.ForeColor=Color.FromArgb(90,100,115); p1.Controls.Add(ti);
    y+=38;

    // This mail section sits in the left panel even though it is numbered after the right panel's
    // 3 and 4; its "?" button is built inline at y-26 because Head has already moved y 28 pixels
    // past the heading.
    Head(p1,"5)  CORREO (enviar la factura al cliente)",ref y);
    { Button hm=new Button(); hm.Text="?"; hm.SetBounds(465,y-26,30,24); hm.Font=new Font("Microsoft YaHei",10f,FontStyle.Bold); hm.BackColor=Color.FromArgb(10,92,255); hm.ForeColor=Color.White; hm.FlatStyle=FlatStyle.Flat; hm.Click+=delegate{ FacturaHelpForm.Show(this,"Correo / Gmail",
"COMO CONFIGURAR EL CORREO (Gmail)   /   邮件设置（Gmail）\n\n" +
"【重要 / IMPORTANTE】\nGmail 不能用账号密码发信，必须用「应用专用密码」(16 位)。\nGmail NO acepta la contrasena normal; use una CONTRASENA DE APLICACION (16).\n\n" +
"【第 1 步 / PASO 1】 生成应用专用密码 (只需做一次 / una sola vez)\n" +
"   a) 打开 myaccount.google.com -> 安全性 (Seguridad)\n" +
"   b) 开启「两步验证」(Verificacion en dos pasos)   <- 必须 / obligatorio\n" +
"   c) 安全性 -> 搜「应用专用密码」(Contrasenas de aplicaciones)\n" +
"   d) 新建一个 (名字随意, 如 QuaneVio) -> 得到 16 位\n" +
"      例 / ejemplo:   abcd efgh ijkl mnop\n" +
"   e) 复制时去掉空格 (copiela SIN espacios)\n\n" +
"【第 2 步 / PASO 2】 填到本页 (llenar aqui)\n" +
"   E-Mail   : 你的邮箱 @gmail.com   (发件人 / remitente)\n" +
"   勾上 '高级 (SMTP)'   (marque la casilla)\n" +
"   Servidor : smtp.gmail.com\n" +
"   Puerto   : 587\n" +
"   SSL      : 勾上 / activado\n" +
"   Usuario  : 你的邮箱 @gmail.com\n" +
"   Password : 那 16 位应用专用密码 (contrasena de aplicacion)\n" +
"   -> Guardar\n\n" +
"【第 3 步 / PASO 3】 收件人 (destinatario)\n" +
"   收件人 = 客户资料里的 E-Mail (开票窗那个框)\n" +
"   Es el correo del CLIENTE (campo E-Mail en la ventana de facturacion).\n" +
"   开票成功后自动发送 PDF + XML。\n\n" +
"【排错 / SI FALLA】 (看 Bitacora)\n" +
"   5.7.8 Username and Password not accepted  -> 密码不对 (password incorrecta)\n" +
"   Tiempo de espera agotado                  -> 服务器/端口/网络");}; p1.Controls.Add(hm); }
    Lbl(p1,"E-Mail:",10,y); tbMail=Box(p1,130,y,340,false); y+=32;
    Lbl(p1,"Carpeta PDF/XML:",10,y); tbFacDir=Box(p1,160,y,300,false);
    Button fe=new Button(); fe.Text="..."; fe.SetBounds(466,y-2,40,30); fe.Click+=delegate{
      // The chosen folder is written to FactCfg at once, without waiting for Save; the dialog only
      // starts at the current path when that folder exists.
      using(FolderBrowserDialog fd=new FolderBrowserDialog()){ fd.Description="Carpeta con los PDF/XML oficiales de las facturas emitidas"; if(System.IO.Directory.Exists(tbFacDir.Text)) fd.SelectedPath=tbFacDir.Text; if(fd.ShowDialog()==DialogResult.OK){ tbFacDir.Text=fd.SelectedPath; FactCfg.Set("fac_emis_dir", fd.SelectedPath); } } }; p1.Controls.Add(fe); y+=32;
    // Toggling the box shows or hides the SMTP rows; hidden boxes keep their text and Save still
    // writes them.
    ckAdv=new CheckBox(); ckAdv.Text="高级 (SMTP)"; ckAdv.SetBounds(10,y,180,24); ckAdv.CheckedChanged+=delegate{ SetupAdv(); }; p1.Controls.Add(ckAdv); y+=26;
    lSmtp1=Lbl(p1,"Servidor:",30,y); tbSmtpHost=Box(p1,130,y,200,false); y+=28;
    lSmtp2=Lbl(p1,"Puerto:",30,y); tbSmtpPort=Box(p1,130,y,80,false); ckSsl=new CheckBox(); ckSsl.Text="SSL"; ckSsl.SetBounds(230,y+2,70,24); p1.Controls.Add(ckSsl); y+=28;
    lSmtp3=Lbl(p1,"Usuario:",30,y); tbSmtpUser=Box(p1,130,y,200,false); lSmtp4=Lbl(p1,"Pass:",340,y); tbSmtpPwd=Box(p1,390,y,90,true); y+=30;

    // ====== RIGHT: PAC + wire ======
    int y2=8;
    HeadHelp(p2,"3)  PAC (送章 timbrado)",ref y2,"PAC / 开票服务商",
@"PAC (送章)  /  开票服务商

PAC = Proveedor Autorizado de Certificacion (SAT 授权的盖章方)。
Facturama 不是 PAC, 它通过 PAC 盖章。

- PAC: turama    Auth: basic  (HTTP Basic, 账号+密码)
- URL: https://api.facturama.mx   (或 https://api.facturama.com)
- WS:  /3/cfdis   (API Web, 单一 RFC 开票)
- Auth header: Authorization
- Usuario / Password: 你的 Facturama 账号

测试送章 会发一个空 POST 探测:
   400/422 = OK (地址/路径/凭据都对)
   401 = 密码错 ; 404/405 = URL 或 WS 写错");
    // Both lists are fixed drop-down lists with hand-added items, and Load selects the first item
    // of each every time the form opens.
    Lbl(p2,"PAC:",10,y2); cbPac=Combo(p2,90,y2,150,null); cbPac.Items.Add("turama"); cbPac.Items.Add("otro");
    Lbl(p2,"Auth:",260,y2); cbAuth=Combo(p2,320,y2,150,null); cbAuth.Items.Add("basic"); cbAuth.Items.Add("bearer"); y2+=32;
    // DropDown style lets a URL outside the suggested list be typed; Load and Save use cbUrl.Text,
    // not the selected index.
    Lbl(p2,"URL:",10,y2); cbUrl=new ComboBox(); cbUrl.SetBounds(120,y2,360,26); cbUrl.DropDownStyle=ComboBoxStyle.DropDown;
    cbUrl.Items.Add("https://api.facturama.mx"); cbUrl.Items.Add("https://apisandbox.facturama.mx"); cbUrl.Items.Add("https://api.facturama.com"); p2.Controls.Add(cbUrl); y2+=32;
    Lbl(p2,"WS /",10,y2); tbWs=Box(p2,120,y2,360,false); y2+=32;
    Lbl(p2,"Auth header:",10,y2); tbAuthHdr=Box(p2,120,y2,250,false); y2+=32;
    Lbl(p2,"Usuario /",10,y2); tbUsr=Box(p2,120,y2,200,false); y2+=32;
    Lbl(p2,"Password",10,y2); tbPwd=Box(p2,120,y2,200,true); y2+=34;
    // Token hint shown above tbTpl, whose text Save stores verbatim as fac_template.
    Label ph=new Label(); ph.Text="(XML)  (XMLB64)  (USER)  (PASS)  (WS)"; ph.AutoSize=true; ph.SetBounds(10,y2,400,24); ph.ForeColor=Color.FromArgb(90,100,115); p2.Controls.Add(ph); y2+=24;
    tbTpl=new RichTextBox(); tbTpl.SetBounds(10,y2,470,120); tbTpl.Font=new Font("Consolas",9f); p2.Controls.Add(tbTpl); y2+=128;
    Btn(p2,"测试送章 (mock)",10,y2,200,30,delegate{Probar();}); Btn(p2,"上传CSD到Facturama",220,y2,260,30,delegate{UploadCsd();}); y2+=42;

    // The extra 14 pixels separate the QR section from the PAC buttons above it.
    y2+=14; HeadHelp(p2,"4)  Autoservicio QR (dominio publico)",ref y2,"Autoservicio QR / 扫码开票",
@"FACTURA POR QR (AUTOSERVICIO)  /  扫码开票

【这是什么 / QUE ES】
El cliente escanea el QR del ticket y llena sus datos fiscales desde SU celular,
con datos moviles: NO necesita la WiFi de la tienda (sirve incluso desde su casa).
Los datos caen en la lista 'Solicitudes recibidas' del POS y el cajero factura.

【两种模式 / 2 MODOS】
  1) NUBE (recomendado) - escriba arriba el dominio publico, ej. https://www.tienda.example
       El POS NO abre ningun puerto local  ->  evita el error 10013.
       El formulario vive en el sitio web (wkweb).
  2) LOCAL - deje el campo VACIO.
       El POS levanta su propio servidor HTTP dentro de la red de la tienda.
       Solo funciona con la WiFi de la tienda y puede dar el error 10013.

【新店怎么配 / TIENDA NUEVA】
   1) En Cloudflare cree el tunel de la tienda:  xxx.tienda.example -> 127.0.0.1:8090 (wkweb)
   2) En esta pantalla escriba  https://xxx.tienda.example   y pulse GUARDAR
   3) Listo: el QR ya apunta al formulario publico.

【注意 / NO OLVIDE】
   - Escriba el dominio SIN barra final y SIN /factura (el sistema lo agrega solo).
   - La pagina publica es:  https://<su-dominio>/factura?t=<ticket>
   - El POS y el sitio web deben usar la MISMA base de datos (mismo conn= del ini).
   - Prueba: pulse 'Generar QR' y escaneelo con su celular (con datos moviles)."); Lbl(p2,"公网域名 URL:",10,y2); tbQrUrl=Box(p2,130,y2,350,false); y2+=30;
    Label chq=new Label(); chq.Text="ej: https://www.tienda.example   空 = 用本机服务 (新店改这里)"; chq.AutoSize=true; chq.SetBounds(10,y2,470,24); chq.ForeColor=Color.FromArgb(90,100,115); p2.Controls.Add(chq); y2+=24;

    // ====== FOOTER ======
    lblStatus=new Label(); lblStatus.SetBounds(8,812,1004,46); lblStatus.ForeColor=Color.FromArgb(90,100,115); Controls.Add(lblStatus);
    // Guardar only saves and updates lblStatus; the form stays open until Cerrar or Escape.
    Button ok=new Button(); ok.Text="Guardar"; ok.SetBounds(600,766,180,38); ok.Font=new Font("Microsoft YaHei",12f,FontStyle.Bold); ok.BackColor=ZcbTheme.Primary; ok.ForeColor=Color.White; ok.FlatStyle=FlatStyle.Flat; ok.Click+=delegate{Save();}; Controls.Add(ok);
    Button cn=new Button(); cn.Text="Cerrar (Esc)"; cn.SetBounds(790,766,180,38); cn.Click+=delegate{Close();}; Controls.Add(cn);

    // Facturas recibidas de proveedores
    Button rec=new Button(); rec.Text="Facturas recibidas (proveedores)"; rec.SetBounds(20,766,360,38); rec.Font=new Font("Microsoft YaHei",10f); rec.BackColor=Color.FromArgb(30,126,70); rec.ForeColor=Color.White; rec.FlatStyle=FlatStyle.Flat;
    // The child dialogs are modal with this form as owner, and the using block disposes each one
    // when it closes.
    rec.Click+=delegate{ using(FacturaRecibidasForm rf=new FacturaRecibidasForm()) rf.ShowDialog(this); };
    Controls.Add(rec); rec.BringToFront();
    Button vg=new Button(); vg.Text="Venta Global (reglas)"; vg.SetBounds(390,766,200,38); vg.Click+=delegate{ using(VentaGlobalConfigForm vf=new VentaGlobalConfigForm()) vf.ShowDialog(this); }; Controls.Add(vg); vg.BringToFront();
    // KeyPreview lets the form see Escape before the focused control does, and SuppressKeyPress
    // keeps the key from reaching that control.
    ok.BringToFront(); cn.BringToFront(); lblStatus.BringToFront(); KeyPreview=true; KeyDown+=delegate(object s,KeyEventArgs e){ if(e.KeyCode==Keys.Escape){e.SuppressKeyPress=true;Close();} };
    // Load must run after every control exists, because it writes into all of them and finishes
    // with SetupAdv.
    Load();
    // 笔记本: 高度超出屏幕时开启滚动
    try{ int sh=Screen.FromControl(this).WorkingArea.Height-90;
      if(ClientSize.Height>sh){ AutoScroll=true; ClientSize=new Size(1020,sh); }
    }catch{}
    Fit.Enable(this);
  }
  // 段落标题 + 带“?” 说明按钮
  void HeadHelp(Panel p,string s,ref int y,string titulo,string texto){ Head(p,s,ref y); Button b=new Button(); b.Text="?"; b.SetBounds(465,y-26,30,24); b.Font=new Font("Microsoft YaHei",10f,FontStyle.Bold); b.BackColor=Color.FromArgb(10,92,255); b.ForeColor=Color.White; b.FlatStyle=FlatStyle.Flat; b.Click+=delegate{ FacturaHelpForm.Show(this,titulo,texto); }; p.Controls.Add(b); }
  void Head(Panel p,string s,ref int y){ Label h=new Label(); h.Text=s; h.Font=new Font("Microsoft YaHei",11.5f,FontStyle.Bold); h.ForeColor=ZcbTheme.Primary; h.AutoSize=true; h.SetBounds(8,y,480,24); p.Controls.Add(h); y+=28; }
  /// <summary>
  /// The caption is offset 4 pixels down to line up with the 26-pixel input boxes; AutoSize
  /// overrides the width of 10.
  /// </summary>
  Label Lbl(Panel p,string s,int x,int y){ Label l=new Label(); l.Text=s; l.AutoSize=true; l.SetBounds(x,y+4,10,24); p.Controls.Add(l); return l; }
  TextBox Box(Panel p,int x,int y,int w,bool pwd){ TextBox t=new TextBox(); t.SetBounds(x,y,w,26); if(pwd) t.UseSystemPasswordChar=true; p.Controls.Add(t); return t; }
  ComboBox Combo(Panel p,int x,int y,int w,string[][] cat){ ComboBox cb=new ComboBox(); cb.SetBounds(x,y,w,26); cb.DropDownStyle=ComboBoxStyle.DropDownList; if(cat!=null) FacturaData.FillCat(cb,cat); p.Controls.Add(cb); return cb; }
  void Btn(Panel p,string txt,int x,int y,int w,int h,EventHandler h2){ Button b=new Button(); b.Text=txt; b.SetBounds(x,y,w,h); b.Font=new Font("Microsoft YaHei",9.5f); b.Click+=h2; p.Controls.Add(b); }
  /// <summary>
  /// The out parameter cannot be captured by the click lambda, so the box is copied into the local
  /// t2 first; ext picks the .cer or .key filter.
  /// </summary>
  void FileRow(Panel p,string label,ref int y,out TextBox tb,string ext){ Lbl(p,label,10,y); tb=Box(p,130,y,300,false); TextBox t2=tb; Button b=new Button(); b.Text="..."; b.SetBounds(436,y-2,44,30); b.Click+=delegate{ using(OpenFileDialog f=new OpenFileDialog()){ f.Filter=(ext=="cer"?"Certificado (*.cer)|*.cer|Todos (*.*)|*.*":"Llave (*.key)|*.key|Todos (*.*)|*.*"); if(f.ShowDialog()==DialogResult.OK) t2.Text=f.FileName; } }; p.Controls.Add(b); y+=32; }
  void SetupAdv(){ bool a=ckAdv.Checked; tbSmtpHost.Visible=a; tbSmtpPort.Visible=a; tbSmtpUser.Visible=a; tbSmtpPwd.Visible=a; ckSsl.Visible=a; if(lSmtp1!=null)lSmtp1.Visible=a; if(lSmtp2!=null)lSmtp2.Visible=a; if(lSmtp3!=null)lSmtp3.Visible=a; if(lSmtp4!=null)lSmtp4.Visible=a; }

  void Load(){
    tbCer.Text=FactCfg.Get("fac_csd_cer",""); tbKey.Text=FactCfg.Get("fac_csd_key",""); tbCsdPwd.Text=FactCfg.Get("fac_csd_pwd","");
    // SelectCat chooses the regime entry matching the stored code.
    tbEmiRfc.Text=FactCfg.EmisorRfc; tbEmiNom.Text=FactCfg.EmisorNombre; FacturaData.SelectCat(cbEmiReg,FactCfg.EmisorRegimen); tbEmiCp.Text=FactCfg.EmisorCp;
    tbSerie.Text=FactCfg.Serie; ckFolioInd.Checked=(FactCfg.Get("fac_folio_indep","0")=="1"); tbCps.Text=FactCfg.Get("fac_claveprodserv","01010101"); tbCu.Text=FactCfg.Get("fac_claveunidad","H87"); tbUni.Text=FactCfg.Get("fac_unidad","PIEZA");
    // A stored rate of 0.16 displays as "16" and 0.08 as "8", because "0.##" drops trailing zeros.
    tbIva.Text=(FactCfg.Tasa*100.0).ToString("0.##");
    cbPac.SelectedIndex=0; cbAuth.SelectedIndex=0;
    cbUrl.Text=FactCfg.Get("fac_url","https://api.facturama.mx"); tbWs.Text=FactCfg.Get("fac_ws","/3/cfdis"); tbAuthHdr.Text=FactCfg.Get("fac_auth_header","Authorization");
    tbUsr.Text=FactCfg.Usuario; tbPwd.Text=FactCfg.Password; tbTpl.Text=FactCfg.Get("fac_template","");
    tbMail.Text=FactCfg.Get("fac_smtp_from","");
    if(tbFacDir!=null) tbFacDir.Text=FactCfg.Get("fac_emis_dir","");
    tbSmtpHost.Text=FactCfg.Get("fac_smtp_host",""); tbSmtpPort.Text=FactCfg.Get("fac_smtp_port","587");
    tbSmtpUser.Text=FactCfg.Get("fac_smtp_user",""); tbSmtpPwd.Text=FactCfg.Get("fac_smtp_pwd","");
    // SSL defaults to on; any stored value other than "0" counts as on.
    ckSsl.Checked=FactCfg.Get("fac_smtp_ssl","1")!="0";
    // The advanced SMTP rows start expanded only when a host is stored.
    ckAdv.Checked=FactCfg.Get("fac_smtp_host","")!="";
    SetupAdv();
    tbQrUrl.Text=FactCfg.Get("fac_qr_url","");
  }
  void Save(){
    // Paths are trimmed but passwords are stored exactly as typed, since a leading or trailing
    // space could be part of them.
    FactCfg.Set("fac_csd_cer",tbCer.Text.Trim()); FactCfg.Set("fac_csd_key",tbKey.Text.Trim()); FactCfg.Set("fac_csd_pwd",tbCsdPwd.Text);
    // The RFC is saved upper-cased regardless of how it was typed.
    FactCfg.Set("fac_emisor_rfc",tbEmiRfc.Text.Trim().ToUpper()); FactCfg.Set("fac_emisor_nombre",tbEmiNom.Text.Trim());
    FactCfg.Set("fac_emisor_regimen",FacturaData.CatCode(cbEmiReg)); FactCfg.Set("fac_emisor_cp",tbEmiCp.Text.Trim());
    FactCfg.Set("fac_serie",tbSerie.Text.Trim()); FactCfg.Set("fac_folio_indep",ckFolioInd.Checked?"1":"0"); FactCfg.Set("fac_claveprodserv",tbCps.Text.Trim()); FactCfg.Set("fac_claveunidad",tbCu.Text.Trim()); FactCfg.Set("fac_unidad",tbUni.Text.Trim());
    // Parsing uses the invariant culture, so "16.5" reads as 16.5 while "16,5" fails and falls
    // back to 16; the value is clamped to 0..100, so "8" stores 0.08 and "150" stores 1.
    double v; double tasa; if(!double.TryParse(tbIva.Text.Trim(),System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out v)) v=16; if(v<0)v=0; if(v>100)v=100; tasa=v/100.0;
    FactCfg.Set("fac_iva_tasa",tasa.ToString("0.######",System.Globalization.CultureInfo.InvariantCulture));
    FactCfg.Set("fac_url",cbUrl.Text.Trim()); FactCfg.Set("fac_ws",tbWs.Text.Trim()); FactCfg.Set("fac_auth_header",tbAuthHdr.Text.Trim()); FactCfg.Set("fac_usuario",tbUsr.Text.Trim()); FactCfg.Set("fac_password",tbPwd.Text); FactCfg.Set("fac_template",tbTpl.Text);
    { string from=tbMail.Text.Trim(); FactCfg.Set("fac_smtp_from",from);
      string host=tbSmtpHost.Text.Trim(); if(host==""&&from.IndexOf('@')>0){ host="smtp."+from.Substring(from.IndexOf('@')+1); tbSmtpHost.Text=host; }
      // A blank port saves as 587 and a blank SMTP user falls back to the sender address.
      FactCfg.Set("fac_smtp_host",host); FactCfg.Set("fac_smtp_port",tbSmtpPort.Text.Trim()==""?"587":tbSmtpPort.Text.Trim()); FactCfg.Set("fac_smtp_user",tbSmtpUser.Text.Trim()==""?from:tbSmtpUser.Text.Trim()); FactCfg.Set("fac_smtp_pwd",tbSmtpPwd.Text); FactCfg.Set("fac_smtp_ssl",ckSsl.Checked?"1":"0"); }
    if(tbFacDir!=null) FactCfg.Set("fac_emis_dir",tbFacDir.Text.Trim());
    if(tbQrUrl!=null) FactCfg.Set("fac_qr_url",tbQrUrl.Text.Trim().TrimEnd('/'));
    lblStatus.Text="Guardado.  Emisor: "+tbEmiRfc.Text.Trim()+"   URL: "+FactCfg.Base+"   Usuario: "+tbUsr.Text.Trim();
  }
  /// <summary>
  /// Saves first, then loads the .cer bytes together with the key password and reports its subject
  /// and expiry date; any exception, including an empty password or an unreadable file, is shown in
  /// lblStatus instead of being thrown.
  /// </summary>
  void TestCsd(){ Save(); try{ if(tbCer.Text.Trim()==""){lblStatus.Text="Seleccione el archivo .cer";return;} System.Security.Cryptography.X509Certificates.X509Certificate2 c=new System.Security.Cryptography.X509Certificates.X509Certificate2(System.IO.File.ReadAllBytes(tbCer.Text.Trim()),tbCsdPwd.Text); lblStatus.Text="CSD OK.  Subject: "+c.Subject+"   Valido hasta: "+c.NotAfter.ToString("yyyy-MM-dd"); }catch(Exception e){ lblStatus.Text="CSD error: "+e.Message; } }
  /// <summary>
  /// Requires both certificate files and a stored user name; because Save has just run, the check
  /// sees the user typed on screen.
  /// </summary>
  void UploadCsd(){ Save(); if(tbCer.Text.Trim()==""||tbKey.Text.Trim()==""){lblStatus.Text="Seleccione .cer y .key.";return;} if(FactCfg.Usuario==""){lblStatus.Text="Falta usuario/password de Facturama.";return;}
    // The endpoint path comes from fac_csd_ws, which this form never edits; blank falls back to
    // "/3/credentials", and a missing leading slash is added, so "credentials" becomes
    // "/credentials".
    string ws=FactCfg.Get("fac_csd_ws","/3/credentials").Trim(); if(ws=="")ws="/3/credentials"; if(!ws.StartsWith("/"))ws="/"+ws;
    try{ string cer=Convert.ToBase64String(System.IO.File.ReadAllBytes(tbCer.Text.Trim())); string mk=Convert.ToBase64String(System.IO.File.ReadAllBytes(tbKey.Text.Trim()));
      // The JSON body is built by concatenation, with every value passed through FactPac.J; both
      // files are sent as base64 of their raw bytes.
      string body="{\"Rfc\":"+FactPac.J(FactCfg.EmisorRfc)+",\"Certificate\":"+FactPac.J(cer)+",\"PrivateKey\":"+FactPac.J(mk)+",\"PrivateKeyPassword\":"+FactPac.J(tbCsdPwd.Text)+"}";
      // The header name comes from fac_auth_header, but the value is always Basic: base64 of the
      // UTF-8 bytes of "user:password".
      HttpWebRequest r=(HttpWebRequest)WebRequest.Create(FactCfg.Base+ws); r.Method="POST"; r.ContentType="application/json"; r.Headers[FactCfg.Get("fac_auth_header","Authorization")]="Basic "+Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(FactCfg.Usuario+":"+FactCfg.Password));
      // ContentLength is set before the request stream is opened and the body is written.
      byte[] b=System.Text.Encoding.UTF8.GetBytes(body); r.ContentLength=b.Length; using(var s=r.GetRequestStream())s.Write(b,0,b.Length);
      // GetResponse throws a WebException for HTTP error statuses, so only responses it accepts
      // reach this line. In the handler, 404 gets its own message, and a failure with no HTTP
      // response reports "(sin HTTP)".
      using(HttpWebResponse resp=(HttpWebResponse)r.GetResponse()){ lblStatus.Text="CSD subido: "+((int)resp.StatusCode)+" "+resp.StatusDescription; } }
    catch(WebException we){ string sc=we.Response==null?"(sin HTTP)":((int)((HttpWebResponse)we.Response).StatusCode).ToString(); if(sc=="404") lblStatus.Text="Facturama NO tiene API publica para subir el CSD al camino '"+ws+"' (404). Suba el CSD en el portal de Facturama (Archivos > CSD). Los archivos ya quedaron guardados localmente."; else lblStatus.Text="CSD: fallo "+sc+"  "+we.Message; }
    catch(Exception e){ lblStatus.Text="CSD: "+e.Message; }
  }
  /// <summary>
  /// Saves, then runs FactPac.Test and joins its multi-line result with separators so it fits the
  /// single status label.
  /// </summary>
  void Probar(){ Save(); lblStatus.Text="Probando ..."; lblStatus.Text=FactPac.Test().Replace("\n","   |   "); Application.DoEvents(); }
}}
