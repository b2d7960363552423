# Stand-in for GitHub's releases API, on 127.0.0.1, serving a folder of real files: FOLDER/<tag>/RealFat32.exe (+ notes.txt).
# python3 stubs/releases.py FOLDER [PORT]; then REALFAT32_RELEASES_URL=http://127.0.0.1:PORT/releases (PORT defaults to 8765).
# GET /releases lists them like GitHub (SHA256 digests computed from the files; 404 when FOLDER is missing); GET /download/<tag>/<file> serves a file.
import hashlib, http.server, json, os, sys
root, port = os.path.abspath(sys.argv[1]), int(sys.argv[2]) if len(sys.argv) > 2 else 8765

class Releases(http.server.BaseHTTPRequestHandler):
    def answer(self, code, data, kind='application/json'):
        self.send_response(code); self.send_header('Content-Type', kind); self.send_header('Content-Length', str(len(data))); self.end_headers(); self.wfile.write(data)

    def do_GET(self):
        path = self.path.split('?')[0].strip('/').split('/')
        if path == ['releases'] and os.path.isdir(root):
            base, out = 'http://%s/download/' % self.headers['Host'], []
            for tag in sorted(os.listdir(root), reverse=True):
                folder = os.path.join(root, tag)
                if not os.path.isdir(folder): continue
                notes, files = os.path.join(folder, 'notes.txt'), sorted(n for n in os.listdir(folder) if n != 'notes.txt')
                out.append({'tag_name': tag, 'name': tag, 'draft': False, 'prerelease': '-' in tag,
                            'body': open(notes, encoding='utf-8').read() if os.path.isfile(notes) else '',
                            'assets': [{'name': n, 'browser_download_url': base + tag + '/' + n,
                                        'digest': 'sha256:' + hashlib.sha256(open(os.path.join(folder, n), 'rb').read()).hexdigest()} for n in files]})
            return self.answer(200, json.dumps(out).encode())
        file = os.path.join(root, *path[1:])
        if len(path) == 3 and path[0] == 'download' and '..' not in path and os.path.isfile(file):
            return self.answer(200, open(file, 'rb').read(), 'application/octet-stream')
        self.answer(404, b'{"message": "Not Found"}')

http.server.ThreadingHTTPServer(('127.0.0.1', port), Releases).serve_forever()
