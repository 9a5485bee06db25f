/*
 * Holds one entry of a payment: the method, which defaults to "Efectivo", the amount it settles,
 * the cash received, a reference number, a bank name for cheques, and loyalty points used.
 */
using System.Security.Cryptography;
using System.Drawing.Printing;
using System.IO.Compression;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows.Forms;
using PdfPigDocument = UglyToad.PdfPig.PdfDocument;

namespace FenlaLor
{
    // 付款中一笔明细：现金或刷卡(银行)
    class PayLine
    {
        public string Forma = "Efectivo"; // 付款方式
        public decimal Amount;            // 抵消金额
        public decimal Received;          // 实收（现金时）
        public string Ref = "";           // 凭证或票据号
        public string Channel = "";       // Cheque 时：抬头(banco)
        public int Pts;                   // 积点消费点数（Puntos）
    }
}
