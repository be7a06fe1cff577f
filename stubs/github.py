#!/usr/bin/env python3
# Substituto da API do GitHub para executar e testar o projeto: serve, só com o que o Octokit pede
# ao GitHubService, os repositórios de uma pasta: PASTA/<org>/<repo>/ é o repositório <repo> de <org>.
# Uso: python3 stubs/github.py PASTA   (endereço: GitHubApi de src/App.config)
import base64, io, json, os, re, sys, zipfile
from datetime import datetime, timezone
from http.server import ThreadingHTTPServer, BaseHTTPRequestHandler
from urllib.parse import urlparse
import xml.etree.ElementTree as ET

SRC = os.path.join(os.path.dirname(os.path.abspath(__file__)), '..', 'src')


def files(repo):
    for root, _, names in os.walk(repo):
        for name in names:
            yield os.path.join(root, name)


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        m = re.fullmatch(r'/api/v3/(?:orgs/([^/]+)/repos|repos/([^/]+)/([^/]+)/(readme|zipball)(?:/.*)?)', urlparse(self.path).path)
        org = m and (m.group(1) or m.group(2))
        folder = m and os.path.join(self.server.folder, org, m.group(3) or '')
        if not m or not os.path.isdir(folder):
            return self.reply(404, b'{"message":"Not Found"}')
        if m.group(1):
            repos = []
            for name in sorted(os.listdir(folder)):
                pushed = max((os.path.getmtime(f) for f in files(os.path.join(folder, name))), default=0)
                repos.append({'name': name, 'description': 'Módulo ' + name, 'html_url': f'http://{self.headers["Host"]}/{org}/{name}',
                              'pushed_at': datetime.fromtimestamp(pushed, timezone.utc).strftime('%Y-%m-%dT%H:%M:%SZ')})
            return self.reply(200, json.dumps(repos).encode())
        if m.group(4) == 'readme':
            readme = os.path.join(folder, 'README.md')
            if not os.path.isfile(readme):
                return self.reply(404, b'{"message":"Not Found"}')
            with open(readme, 'rb') as f:
                content = base64.b64encode(f.read()).decode()
            return self.reply(200, json.dumps({'name': 'README.md', 'path': 'README.md', 'encoding': 'base64', 'content': content}).encode())
        data = io.BytesIO()
        with zipfile.ZipFile(data, 'w') as z:  # tudo sob uma pasta, como nos arquivos do GitHub
            for f in files(folder):
                z.write(f, f'{org}-{m.group(3)}/' + os.path.relpath(f, folder))
        self.reply(200, data.getvalue(), 'application/zip')

    def reply(self, status, body, kind='application/json; charset=utf-8'):
        self.send_response(status)
        self.send_header('Content-Type', kind)
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == '__main__':
    settings = {e.get('key'): e.get('value') for e in ET.parse(os.path.join(SRC, 'App.config')).iter('add')}
    address = urlparse(settings['GitHubApi'])
    server = ThreadingHTTPServer((address.hostname, address.port), Handler)
    server.folder = sys.argv[1]
    server.serve_forever()
