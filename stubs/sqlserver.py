#!/usr/bin/env python3
# Substituto do SQL Server para executar e testar o projeto: um servidor TDS mínimo (só o que o
# SqlClient do Mono usa com a classe SQL) que entrega cada comando T-SQL do projeto ao SQLite.
# Cada banco (INITIAL CATALOG) é o arquivo PASTA/<banco>.db, criado com src/Database/<banco>.sql.
# Uso: python3 stubs/sqlserver.py PASTA   (endereço: NomeServidorSQL de src/App.config)
import os, re, socketserver, sqlite3, struct, sys, threading
import xml.etree.ElementTree as ET

SRC = os.path.join(os.path.dirname(os.path.abspath(__file__)), '..', 'src')
LOCK = threading.Lock()
KEYWORDS = re.compile(r"'|\(|\)|\b(?:CREATE|IF|BEGIN|END|DECLARE|INSERT|UPDATE|DELETE|SELECT)\b", re.I)


def statements(sql):
    """Separa os comandos T-SQL (sem ponto e vírgula) pelas palavras que os iniciam fora de parênteses e aspas."""
    out, start, depth, quote = [], 0, 0, False
    for m in KEYWORDS.finditer(sql):
        t = m.group()
        if t == "'":
            quote = not quote
        elif quote:
            continue
        elif t in '()':
            depth += 1 if t == '(' else -1
        elif depth == 0:
            out.append(sql[start:m.start()])
            start = m.start()
    return [s.strip() for s in out + [sql[start:]] if s.strip()]


def execute(db, sql, params):
    """Executa o lote; devolve [(colunas, linhas) ou número de linhas afetadas] por comando."""
    sql = re.sub(r'WITH\s*\(NOLOCK\)', '', sql, flags=re.I)
    stmts, results, i = statements(sql), [], 0
    while i < len(stmts):
        s, i = stmts[i], i + 1
        kw = s.split()[0].upper()
        if kw == 'IF':
            if not db.execute('SELECT ' + s[2:], params).fetchone()[0]:
                depth = 0
                while True:  # pula o bloco BEGIN ... END
                    k, i = stmts[i].split()[0].upper(), i + 1
                    depth += (k == 'BEGIN') - (k == 'END')
                    if depth == 0:
                        break
        elif kw == 'DECLARE':
            name, expr = re.match(r'DECLARE\s+@(\w+)\s+\w+(?:\([^)]*\))?\s*=\s*(.*)', s, re.S | re.I).groups()
            params[name] = db.execute('SELECT ' + expr, params).fetchone()[0]
        elif kw not in ('BEGIN', 'END'):
            cur = db.execute(s, params)
            results.append(([d[0] for d in cur.description], cur.fetchall()) if cur.description else cur.rowcount)
    return results


def open_db(folder, name):
    db = sqlite3.connect(os.path.join(folder, name + '.db'), check_same_thread=False, isolation_level=None)
    with LOCK:  # tabelas criadas pelo esquema no primeiro uso
        if not db.execute('SELECT 1 FROM sqlite_master').fetchone():
            with open(os.path.join(SRC, 'Database', name + '.sql'), encoding='utf-8') as f:
                execute(db, re.sub(r'\S+ IDENTITY', 'INTEGER', f.read()), {})
    return db


def bvarchar(s):
    return bytes([len(s)]) + s.encode('utf-16le')


def token(kind, body):
    return bytes([kind]) + struct.pack('<H', len(body)) + body


def done(status, count=0):
    return b'\xfd' + struct.pack('<HHQ', status, 0, count)


def rows(columns, values):
    out = b'\x81' + struct.pack('<H', len(columns))
    for c in columns:  # todas as colunas como NVARCHAR(4000)
        out += struct.pack('<IH', 0, 1) + b'\xe7' + struct.pack('<H', 8000) + COLLATION + bvarchar(c)
    for row in values:
        out += b'\xd1'
        for v in row:
            v = None if v is None else str(v).encode('utf-16le')
            out += b'\xff\xff' if v is None else struct.pack('<H', len(v)) + v
    return out


def error(message):
    body = struct.pack('<IBB', 50000, 1, 16) + struct.pack('<H', len(message)) + message.encode('utf-16le')
    return token(0xAA, body + bvarchar('sqlserver.py') + bvarchar('') + struct.pack('<I', 1))


COLLATION = bytes.fromhex('0904d00034')


class Reader:
    def __init__(self, data):
        self.data, self.pos = data, 0

    def take(self, n):
        self.pos += n
        return self.data[self.pos - n:self.pos]

    def unpack(self, fmt):
        return struct.unpack(fmt, self.take(struct.calcsize(fmt)))[0]

    def value(self):
        """Um parâmetro de RPC NVARCHAR (0xE7) ou NTEXT (0x63); devolve o texto ou None."""
        kind = self.unpack('B')
        if kind == 0x63:
            self.take(4 + 5)
            size = self.unpack('<I')
            return None if size == 0xFFFFFFFF else self.take(size).decode('utf-16le')
        maxlen = self.unpack('<H')
        self.take(5)
        if maxlen != 0xFFFF:
            size = self.unpack('<H')
            return None if size == 0xFFFF else self.take(size).decode('utf-16le')
        if self.unpack('<Q') == 0xFFFFFFFFFFFFFFFF:
            return None
        text = b''
        while True:  # blocos PLP
            size = self.unpack('<I')
            if size == 0:
                return text.decode('utf-16le')
            text += self.take(size)


class Handler(socketserver.BaseRequestHandler):
    def read(self):
        kind, data = None, b''
        while True:
            header = self.recv(8)
            if len(header) < 8:
                return None, None
            kind, status, length = header[0], header[1], struct.unpack('>H', header[2:4])[0]
            data += self.recv(length - 8)
            if status & 1:
                return kind, data

    def recv(self, n):
        data = b''
        while len(data) < n:
            part = self.request.recv(n - len(data))
            if not part:
                break
            data += part
        return data

    def send(self, kind, data, size=4096):
        for i in range(0, max(len(data), 1), size - 8):
            chunk = data[i:i + size - 8]
            last = i + size - 8 >= len(data)
            self.request.sendall(struct.pack('>BBHHBB', kind, 1 if last else 0, len(chunk) + 8, 0, 1, 0) + chunk)

    def handle(self):
        db = None
        while True:
            kind, data = self.read()
            if kind is None:
                break
            if kind == 0x12:  # PRELOGIN: sem criptografia
                options = [(0, struct.pack('>IH', 0x0F000000, 0)), (1, b'\x02'), (2, b'\x00'), (3, b'\0\0\0\0'), (4, b'\x00')]
                header, body, offset = b'', b'', len(options) * 5 + 1
                for code, value in options:
                    header += struct.pack('>BHH', code, offset + len(body), len(value))
                    body += value
                self.send(0x04, header + b'\xff' + body)
            elif kind == 0x10:  # LOGIN7
                offset, length = struct.unpack('<HH', data[68:72])
                name = data[offset:offset + length * 2].decode('utf-16le')
                db = open_db(self.server.folder, name)
                reply = token(0xE3, b'\x01' + bvarchar(name) + b'\x00')
                reply += token(0xE3, b'\x07\x05' + COLLATION + b'\x00')
                reply += token(0xAD, b'\x01' + bytes.fromhex('74000004') + bvarchar('sqlserver.py') + b'\x01\x00\x00\x00')
                self.send(0x04, reply + done(0))
            elif kind in (0x01, 0x03):  # SQLBatch ou RPC (sp_executesql)
                r = Reader(data)
                r.take(r.unpack('<I') - 4)
                if kind == 0x01:
                    params = {}
                    sql = data[r.pos:].decode('utf-16le')
                else:
                    r.take(6)  # 0xFFFF, sp_executesql (10), opções
                    values = []
                    while r.pos < len(data):
                        name = r.take(r.unpack('B') * 2).decode('utf-16le')
                        r.take(1)
                        values.append((name, r.value()))
                    sql, params = values[0][1], {name[1:]: v for name, v in values[2:]}
                self.send(0x04, self.run(db, sql, params))

    def run(self, db, sql, params):
        reply = b''
        try:
            results = execute(db, sql, params)
        except Exception as e:
            return error(str(e)) + done(0x02)
        for n, result in enumerate(results):
            more = 0x01 if n < len(results) - 1 else 0
            if isinstance(result, tuple):
                reply += rows(*result) + done(0x10 | more, len(result[1]))
            else:
                reply += done((0x10 if result >= 0 else 0) | more, max(result, 0))
        return reply or done(0)


class Server(socketserver.ThreadingTCPServer):
    daemon_threads = allow_reuse_address = True


if __name__ == '__main__':
    settings = {e.get('key'): e.get('value') for e in ET.parse(os.path.join(SRC, 'App.config')).iter('add')}
    host, port = settings['NomeServidorSQL'].split(',')
    server = Server((host, int(port)), Handler)
    server.folder = sys.argv[1]
    os.makedirs(server.folder, exist_ok=True)
    server.serve_forever()
