#!/usr/bin/python3
# Stand-in for the SAT bulk-download SOAP services that SatDesc calls (a test double, not the real SAT).
# Checks each WS-Security signature against the certificate the request carries (openssl), gives a token,
# takes a request for the CFDIs received by an RFC between two dates, reports it ready with its package ids,
# and returns each package as the base64 zip of the CFDI XMLs it holds (the *.xml files in DATA_DIR).
# Usage: server.py PORT DATA_DIR
import base64, datetime, hashlib, io, os, re, subprocess, sys, tempfile, uuid, zipfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

PORT, DIR = int(sys.argv[1]), sys.argv[2]
XSIG = 'http://www.w3.org/2000/09/xmldsig#'
WSU = 'http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd'
NS = 'http://DescargaMasivaTerceros.sat.gob.mx'
TOKENS, REQS, PKGS = {}, {}, {}


def tag(xml, name):
    m = re.search(r'<(?:[\w.-]+:)?%s\b[^>]*>(.*?)</(?:[\w.-]+:)?%s>' % (name, name), xml, re.S)
    return m.group(1).strip() if m else ''


def attrs(el):
    return dict(re.findall(r'(\w+)="([^"]*)"', el))


def checked(signed, sig_xml, cert_b64):
    """Digest of the signed element and RSA-SHA1 signature of SignedInfo, against the given certificate.
    Returns the certificate subject, or raises ValueError with the reason."""
    if base64.b64encode(hashlib.sha1(signed.encode()).digest()).decode() != tag(sig_xml, 'DigestValue'):
        raise ValueError('DigestValue no corresponde')
    si = re.search(r'<SignedInfo>.*?</SignedInfo>', sig_xml, re.S).group(0).replace('<SignedInfo>', '<SignedInfo xmlns="%s">' % XSIG)
    with tempfile.TemporaryDirectory() as t:
        files = {'c': base64.b64decode(cert_b64), 'd': si.encode(), 's': base64.b64decode(tag(sig_xml, 'SignatureValue'))}
        for k, v in files.items():
            open(os.path.join(t, k), 'wb').write(v)
        run = lambda *a: subprocess.run(['openssl'] + list(a), capture_output=True, text=True, cwd=t)
        pub = run('x509', '-inform', 'DER', '-in', 'c', '-pubkey', '-noout')
        subj = run('x509', '-inform', 'DER', '-in', 'c', '-noout', '-subject', '-nameopt', 'oneline').stdout
        end = run('x509', '-inform', 'DER', '-in', 'c', '-noout', '-checkend', '0')
        if pub.returncode:
            raise ValueError('Certificado invalido')
        if end.returncode:
            raise ValueError('Certificado vencido')
        open(os.path.join(t, 'p'), 'w').write(pub.stdout)
        if run('dgst', '-sha1', '-verify', 'p', '-signature', 's', 'd').returncode:
            raise ValueError('Firma invalida')
    return subj


def holdings(rfc, a, b, emisor):
    out = []
    for n in sorted(os.listdir(DIR)) if os.path.isdir(DIR) else []:
        if n.endswith('.xml'):
            x = open(os.path.join(DIR, n), encoding='utf-8').read()
            rec, emi = attrs(re.search(r'<cfdi:Receptor[^>]*>', x).group(0)), attrs(re.search(r'<cfdi:Emisor[^>]*>', x).group(0))
            fecha = attrs(re.search(r'<cfdi:Comprobante[^>]*>', x).group(0)).get('Fecha', '')
            if rec.get('Rfc') == rfc and a <= fecha <= b and emisor in ('', emi.get('Rfc')):
                out.append((re.search(r'UUID="([^"]+)"', x).group(1) + '.xml', x))
    return out


def envelope(body, header=''):
    return ('<s:Envelope xmlns:s="http://schemas.xmlsoap.org/soap/envelope/"><s:Header>%s</s:Header><s:Body xmlns="%s">%s'
            '</s:Body></s:Envelope>' % (header, NS, body)).encode()


class H(BaseHTTPRequestHandler):
    def reply(self, code, b):
        self.send_response(code)
        self.send_header('Content-Type', 'text/xml; charset=utf-8')
        self.send_header('Content-Length', str(len(b)))
        self.end_headers()
        self.wfile.write(b)

    def fault(self, msg):
        self.reply(500, envelope('<s:Fault><faultcode>s:Client</faultcode><faultstring>%s</faultstring></s:Fault>' % msg))

    def do_POST(self):
        x = self.rfile.read(int(self.headers.get('Content-Length') or 0)).decode('utf-8')
        try:
            if self.path.endswith('/Autenticacion.svc'):
                return self.auth(x)
            m = re.search(r'<Signature xmlns="%s">.*?</Signature>' % re.escape(XSIG), x, re.S)
            node = re.search(r'<s:Body>(<des:(\w+)>.*</des:\2>)</s:Body>', x, re.S)
            if not m or not node:
                return self.fault('Solicitud sin firma')
            signed = node.group(1).replace(m.group(0), '').replace('<des:%s>' % node.group(2), '<des:%s xmlns:des="%s">' % (node.group(2), NS), 1)
            subj = checked(signed, m.group(0), tag(m.group(0), 'X509Certificate'))
        except (ValueError, AttributeError) as e:
            return self.fault('Error de autenticacion: %s' % e)
        tok = re.search(r'access_token="([^"]*)"', self.headers.get('Authorization', ''))
        a = attrs(re.search(r'<des:(?:solicitud|peticionDescarga) ([^>]*)>', signed).group(1))
        rfc = a.get('RfcSolicitante', '')
        if not tok or TOKENS.get(tok.group(1), ('', datetime.datetime.min))[1] < datetime.datetime.utcnow():
            body = '<R CodEstatus="300" Mensaje="Usuario No Valido"/>'
        elif TOKENS[tok.group(1)][0] != subj or rfc.upper() not in subj.upper():
            body = '<R CodEstatus="301" Mensaje="XML Mal Formado: el RfcSolicitante no es el del certificado"/>'
        else:
            body = {'SolicitaDescargaRecibidos': self.sol, 'VerificaSolicitudDescarga': self.ver,
                    'PeticionDescargaMasivaTercerosEntrada': self.des}[node.group(2)](a)
        self.reply(200, envelope(body))

    def auth(self, x):
        sig = re.search(r'<Signature xmlns="%s">.*?</Signature>' % re.escape(XSIG), x, re.S).group(0)
        ts = re.search(r'<u:Timestamp u:Id="_0">.*?</u:Timestamp>', x, re.S).group(0)
        if tag(ts, 'Expires') < datetime.datetime.utcnow().strftime('%Y-%m-%dT%H:%M:%S'):
            raise ValueError('Timestamp vencido')
        subj = checked(ts.replace('<u:Timestamp ', '<u:Timestamp xmlns:u="%s" ' % WSU, 1), sig, tag(x, 'BinarySecurityToken'))
        t = base64.b64encode(os.urandom(48)).decode()
        TOKENS[t] = (subj, datetime.datetime.utcnow() + datetime.timedelta(minutes=5))
        self.reply(200, envelope('<AutenticaResponse xmlns="http://DescargaMasivaTerceros.gob.mx"><AutenticaResult>%s</AutenticaResult>'
                                 '</AutenticaResponse>' % t))

    def sol(self, a):
        i = str(uuid.uuid4())
        found = holdings(a.get('RfcReceptor', ''), a.get('FechaInicial', ''), a.get('FechaFinal', ''), a.get('RfcEmisor', ''))
        REQS[i] = []
        for k in range(0, len(found), 200):
            PKGS['%s_%02d' % (i.upper(), k // 200 + 1)] = found[k:k + 200]
            REQS[i].append('%s_%02d' % (i.upper(), k // 200 + 1))
        return ('<SolicitaDescargaRecibidosResponse><SolicitaDescargaRecibidosResult IdSolicitud="%s" RfcSolicitante="%s" '
                'CodEstatus="5000" Mensaje="Solicitud Aceptada"/></SolicitaDescargaRecibidosResponse>' % (i, a['RfcSolicitante']))

    def ver(self, a):
        p = REQS.get(a.get('IdSolicitud'))
        if p is None:
            return '<VerificaSolicitudDescargaResponse><VerificaSolicitudDescargaResult CodEstatus="5004" EstadoSolicitud="" Mensaje="No se encontro la solicitud"/></VerificaSolicitudDescargaResponse>'
        st, cod = ('3', '5000') if p else ('5', '5004')
        return ('<VerificaSolicitudDescargaResponse><VerificaSolicitudDescargaResult CodEstatus="5000" EstadoSolicitud="%s" CodigoEstadoSolicitud="%s" '
                'NumeroCFDIs="%d" Mensaje="Solicitud Aceptada">%s</VerificaSolicitudDescargaResult></VerificaSolicitudDescargaResponse>'
                % (st, cod, sum(len(PKGS[k]) for k in p), ''.join('<IdsPaquetes>%s</IdsPaquetes>' % k for k in p)))

    def des(self, a):
        files = PKGS.get(a.get('IdPaquete'))
        if files is None:
            return '<RespuestaDescargaMasivaTercerosSalida CodEstatus="5004" Mensaje="No se encontro el paquete"/>'
        z = io.BytesIO()
        with zipfile.ZipFile(z, 'w', zipfile.ZIP_DEFLATED) as zf:
            for n, x in files:
                zf.writestr(n, x)
        return ('<RespuestaDescargaMasivaTercerosSalida CodEstatus="5000" Mensaje="Solicitud Aceptada"><Paquete>%s</Paquete>'
                '</RespuestaDescargaMasivaTercerosSalida>' % base64.b64encode(z.getvalue()).decode())

    def log_message(self, fmt, *a):
        sys.stderr.write('%s %s\n' % (self.command, self.path))


ThreadingHTTPServer(('127.0.0.1', PORT), H).serve_forever()
