#!/usr/bin/python3
# Stand-in for the PAC web API that FactPac / FacturaCsdForm call (a test double, not the real service).
# Basic auth with one account; stamps the JSON it gets into a CFDI 4.0 XML with a TimbreFiscalDigital and a
# new UUID, serves its XML / a PDF of it, cancels, stores a CSD, answers the RFC check.
# Usage: server.py PORT DATA_DIR USER PASSWORD
import base64, datetime, json, os, re, subprocess, sys, tempfile, uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from xml.sax.saxutils import quoteattr

PORT, DIR, USER, PWD = int(sys.argv[1]), sys.argv[2], sys.argv[3], sys.argv[4]
os.makedirs(DIR, exist_ok=True)
RFC_RE = re.compile(r'^[A-Z&Ñ]{3,4}\d{6}[A-Z0-9]{3}$')


def num(v):
    return float(str(v).strip('"'))


def m2(v):
    return '%.2f' % round(v + 1e-9, 2)


def validate(d):
    err = {}
    for path in ('Issuer.Rfc', 'Receiver.Rfc', 'Receiver.Name', 'Receiver.CfdiUse', 'Receiver.FiscalRegime',
                 'Receiver.TaxZipCode', 'ExpeditionPlace', 'PaymentForm', 'CfdiType'):
        v = d
        for p in path.split('.'):
            v = v.get(p) if isinstance(v, dict) else None
        if not v:
            err['cfdiToCreate.' + path] = ['El campo %s es requerido.' % path.split('.')[-1]]
        elif path.endswith('Rfc') and not RFC_RE.match(v):
            err['cfdiToCreate.' + path] = ['El RFC %s no tiene un formato valido.' % v]
    items = d.get('Items') or []
    if not items:
        err['cfdiToCreate.Items'] = ['Se requiere al menos un concepto.']
    for i, it in enumerate(items):
        try:
            if num(it['Quantity']) <= 0:
                raise ValueError
            tax = sum(num(t['Total']) for t in it.get('Taxes', []))
            if abs(num(it['Subtotal']) + tax - num(it['Total'])) > 0.011:
                err['cfdiToCreate.Items[%d].Total' % i] = ['Total no coincide con Subtotal + impuestos.']
        except (KeyError, ValueError):
            err['cfdiToCreate.Items[%d]' % i] = ['Cantidad, Subtotal y Total son requeridos.']
    return err


def stamp(d):
    now = datetime.datetime.now().replace(microsecond=0).isoformat()
    u, iid = str(uuid.uuid4()).upper(), uuid.uuid4().hex[:22]
    sub = sum(num(i['Subtotal']) for i in d['Items'])
    iva = sum(num(t['Total']) for i in d['Items'] for t in i.get('Taxes', []))
    A = lambda **kv: ''.join(' %s=%s' % (k, quoteattr(str(v))) for k, v in kv.items() if v not in (None, ''))
    conc = ''.join('<cfdi:Concepto%s><cfdi:Impuestos><cfdi:Traslados><cfdi:Traslado%s/></cfdi:Traslados></cfdi:Impuestos></cfdi:Concepto>' % (
        A(ClaveProdServ=i.get('ProductCode'), Cantidad='%g' % num(i['Quantity']), ClaveUnidad=i.get('UnitCode'), Unidad=i.get('Unit'),
          Descripcion=i.get('Description'), ValorUnitario=i.get('UnitPrice'), Importe=m2(num(i['Subtotal'])), ObjetoImp=i.get('TaxObject')),
        A(Base=m2(num(i['Subtotal'])), Impuesto='002', TipoFactor='Tasa', TasaOCuota='%.6f' % num(i['Taxes'][0]['Rate']) if i.get('Taxes') else '',
          Importe=m2(sum(num(t['Total']) for t in i.get('Taxes', []))))) for i in d['Items'])
    rel = ''.join('<cfdi:CfdiRelacionados TipoRelacion=%s>%s</cfdi:CfdiRelacionados>' % (quoteattr(r.get('Type', '')), ''.join(
        '<cfdi:CfdiRelacionado UUID=%s/>' % quoteattr(c['Uuid']) for c in r.get('Cfdis', []))) for r in d.get('Relations') or [])
    g = d.get('GlobalInformation')
    glob = '<cfdi:InformacionGlobal%s/>' % A(Periodicidad=g.get('Periodicity'), Meses=g.get('Months'), **{'Año': g.get('Year')}) if g else ''
    iss, rec = d['Issuer'], d['Receiver']
    cadena = '||%s|%s|%s|%s|%s||' % (iss['Rfc'], rec['Rfc'], now, m2(sub + iva), u)
    sello = base64.b64encode(__import__('hashlib').sha256(cadena.encode()).digest()).decode()
    xml = ('<?xml version="1.0" encoding="utf-8"?><cfdi:Comprobante xmlns:cfdi="http://www.sat.gob.mx/cfd/4" '
           'xmlns:xsi="http://www.w3.org/2001/XMLSchema-instance" xsi:schemaLocation="http://www.sat.gob.mx/cfd/4 '
           'http://www.sat.gob.mx/sitio_internet/cfd/4/cfdv40.xsd" Version="4.0"%s>%s%s<cfdi:Emisor%s/><cfdi:Receptor%s/>'
           '<cfdi:Conceptos>%s</cfdi:Conceptos><cfdi:Impuestos TotalImpuestosTrasladados="%s"/><cfdi:Complemento>'
           '<tfd:TimbreFiscalDigital xmlns:tfd="http://www.sat.gob.mx/TimbreFiscalDigital" Version="1.1"%s/></cfdi:Complemento></cfdi:Comprobante>') % (
        A(Serie=d.get('Serie'), Folio=d.get('Folio'), Fecha=d.get('Date') or now, Sello=sello, FormaPago=d.get('PaymentForm'),
          SubTotal=m2(sub), Moneda=d.get('Currency', 'MXN'), Total=m2(sub + iva), TipoDeComprobante=d.get('CfdiType'),
          Exportacion=d.get('Exportacion', '01'), MetodoPago=d.get('PaymentMethod'), LugarExpedicion=d.get('ExpeditionPlace')),
        glob, rel, A(Rfc=iss['Rfc'], Nombre=iss.get('Name'), RegimenFiscal=iss.get('FiscalRegime')),
        A(Rfc=rec['Rfc'], Nombre=rec['Name'], DomicilioFiscalReceptor=rec['TaxZipCode'], RegimenFiscalReceptor=rec['FiscalRegime'], UsoCFDI=rec['CfdiUse']),
        conc, m2(iva), A(UUID=u, FechaTimbrado=now, RfcProvCertif='SPR190613I52', SelloCFD=sello, NoCertificadoSAT='30001000000500003456', SelloSAT=sello))
    meta = {'Id': iid, 'CfdiType': d['CfdiType'], 'Serie': d.get('Serie', ''), 'Folio': d.get('Folio', ''), 'Date': now,
            'Total': round(sub + iva, 2), 'Status': 'active', 'Issuer': iss['Rfc'], 'Receiver': rec['Rfc'],
            'Complement': {'TaxStamp': {'Uuid': u, 'Date': now, 'RfcProvCertif': 'SPR190613I52'}}}
    with open(os.path.join(DIR, iid + '.xml'), 'w', encoding='utf-8') as f:
        f.write(xml)
    with open(os.path.join(DIR, iid + '.json'), 'w') as f:
        json.dump(meta, f)
    return meta


def find(key):
    for n in os.listdir(DIR):
        if n.endswith('.json'):
            m = json.load(open(os.path.join(DIR, n)))
            if key in (m['Id'], m['Complement']['TaxStamp']['Uuid']):
                return m
    return None


def pdf(lines):
    txt = 'BT /F1 10 Tf 40 800 Td 14 TL ' + ' '.join('(%s) \'' % l.replace('\\', '').replace('(', '[').replace(')', ']') for l in lines) + ' ET'
    objs = ['<</Type/Catalog/Pages 2 0 R>>', '<</Type/Pages/Kids[3 0 R]/Count 1>>',
            '<</Type/Page/Parent 2 0 R/MediaBox[0 0 595 842]/Resources<</Font<</F1 4 0 R>>>>/Contents 5 0 R>>',
            '<</Type/Font/Subtype/Type1/BaseFont/Helvetica/Encoding/WinAnsiEncoding>>',
            '<</Length %d>>stream\n%s\nendstream' % (len(txt.encode('latin-1', 'replace')), txt)]
    out, offs = b'%PDF-1.4\n', []
    for i, o in enumerate(objs):
        offs.append(len(out))
        out += ('%d 0 obj\n%s\nendobj\n' % (i + 1, o)).encode('latin-1', 'replace')
    x = len(out)
    out += ('xref\n0 %d\n0000000000 65535 f \n' % (len(objs) + 1) + ''.join('%010d 00000 n \n' % o for o in offs) +
            'trailer\n<</Size %d/Root 1 0 R>>\nstartxref\n%d\n%%%%EOF\n' % (len(objs) + 1, x)).encode()
    return out


def openssl(*args, data=None):
    with tempfile.NamedTemporaryFile() as f:
        f.write(data); f.flush()
        r = subprocess.run(['openssl'] + [a.replace('{f}', f.name) for a in args], capture_output=True, text=True)
        return r.stdout.strip() if r.returncode == 0 else None


class H(BaseHTTPRequestHandler):
    def reply(self, code, obj, ctype='application/json'):
        b = obj if isinstance(obj, bytes) else json.dumps(obj).encode()
        self.send_response(code)
        self.send_header('Content-Type', ctype)
        self.send_header('Content-Length', str(len(b)))
        self.end_headers()
        self.wfile.write(b)

    def authed(self):
        want = 'Basic ' + base64.b64encode(('%s:%s' % (USER, PWD)).encode()).decode()
        if self.headers.get('Authorization') == want:
            return True
        self.reply(401, {'Message': 'Authorization has been denied for this request.'})
        return False

    def body(self):
        return json.loads(self.rfile.read(int(self.headers.get('Content-Length') or 0)) or b'{}')

    def do_GET(self):
        m = re.match(r'^/rfc/([^/?]+)$', self.path)
        if m:  # RFC check for fac_rfc_api: 200 when the RFC is well formed, 404 otherwise
            rfc = m.group(1).upper()
            return self.reply(200 if RFC_RE.match(rfc) else 404, {'Rfc': rfc, 'Valid': bool(RFC_RE.match(rfc))})
        if not self.authed():
            return
        m = re.match(r'^/cfdi/(pdf|xml)/(?:issued/)?([^/?]+)$', self.path)
        meta = find(m.group(2)) if m else None
        if not meta:
            return self.reply(404, {'Message': 'No se encontro el CFDI.'})
        xml = open(os.path.join(DIR, meta['Id'] + '.xml'), 'rb').read()
        if m.group(1) == 'pdf':
            t = meta['Complement']['TaxStamp']
            x = xml.decode('utf-8')
            xml = pdf(['CFDI 4.0  Tipo ' + meta['CfdiType'] + '  ' + meta['Serie'] + meta['Folio'], 'Emisor: ' + meta['Issuer'],
                       'Receptor: ' + meta['Receiver'], 'Fecha: ' + meta['Date'], 'UUID: ' + t['Uuid']] +
                      ['%s x %s  %s' % c for c in re.findall(r'Cantidad="([^"]*)"[^>]*Descripcion="([^"]*)"[^>]*Importe="([^"]*)"', x)] +
                      ['Total: %.2f' % meta['Total'], 'Estado: ' + meta['Status']])
        self.reply(200, {'ContentEncoding': 'base64', 'ContentType': m.group(1), 'ContentLength': len(xml),
                         'Content': base64.b64encode(xml).decode()})

    def do_POST(self):
        if not self.authed():
            return
        d = self.body()
        if self.path.rstrip('/').endswith('/credentials'):
            return self.credentials(d)
        if not self.path.rstrip('/').endswith('/cfdis'):
            return self.reply(404, {'Message': 'No HTTP resource was found that matches the request URI.'})
        err = validate(d)
        if err:
            return self.reply(400, {'Message': 'La solicitud no es valida.', 'ModelState': err})
        self.reply(201, stamp(d))

    def credentials(self, d):
        try:
            cer, key = base64.b64decode(d['Certificate']), base64.b64decode(d['PrivateKey'])
        except Exception:
            return self.reply(400, {'Message': 'Certificado o llave privada no son base64.'})
        subj = openssl('x509', '-inform', 'DER', '-in', '{f}', '-noout', '-subject', '-nameopt', 'oneline', data=cer)
        cmod = openssl('x509', '-inform', 'DER', '-in', '{f}', '-noout', '-modulus', data=cer)
        kmod = openssl('rsa', '-inform', 'DER', '-in', '{f}', '-passin', 'pass:' + d.get('PrivateKeyPassword', ''), '-noout', '-modulus', data=key)
        if not cmod:
            return self.reply(400, {'Message': 'El certificado no es valido.'})
        if not kmod:
            return self.reply(400, {'Message': 'La contrasena de la llave privada es incorrecta.'})
        if cmod != kmod:
            return self.reply(400, {'Message': 'La llave privada no corresponde al certificado.'})
        if (d.get('Rfc') or '').upper() not in subj.upper():
            return self.reply(400, {'Message': 'El certificado no pertenece al RFC ' + (d.get('Rfc') or '') + '.'})
        os.makedirs(os.path.join(DIR, 'csd'), exist_ok=True)
        open(os.path.join(DIR, 'csd', d['Rfc'].upper() + '.cer'), 'wb').write(cer)
        self.reply(200, {'Rfc': d['Rfc'].upper(), 'Message': 'CSD guardado.'})

    def do_DELETE(self):
        if not self.authed():
            return
        m = re.match(r'^/2/cfdis/([^/?]+)\?(.*)$', self.path)
        q = dict(p.split('=', 1) for p in m.group(2).split('&') if '=' in p) if m else {}
        meta = find(m.group(1)) if m else None
        if not meta or meta['Id'] != m.group(1):
            return self.reply(404, {'Message': 'No se encontro el CFDI con Id ' + (m.group(1) if m else '') + '.'})
        if q.get('motive') not in ('01', '02', '03', '04') or (q.get('motive') == '01' and not q.get('uuidReplacement')):
            return self.reply(400, {'Message': 'Motivo de cancelacion invalido.'})
        if meta['Status'] == 'canceled':
            return self.reply(400, {'Message': 'El CFDI ya se encuentra cancelado.'})
        meta['Status'] = 'canceled'
        json.dump(meta, open(os.path.join(DIR, meta['Id'] + '.json'), 'w'))
        self.reply(200, {'Id': meta['Id'], 'Uuid': meta['Complement']['TaxStamp']['Uuid'], 'Status': 'canceled',
                         'Message': 'Cancelado motivo ' + q['motive']})

    def log_message(self, fmt, *a):
        sys.stderr.write('%s %s\n' % (self.command, self.path))


ThreadingHTTPServer(('127.0.0.1', PORT), H).serve_forever()
