"""Runs the built launcher under Mono (on the display that xvfb-run gives) against the stub server,
with its home in a temporary folder, and reads what it leaves on disk and what it requested."""
import json, os, shutil, subprocess, sys, threading, time
import pytest

ROOT = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
sys.path.insert(0, os.path.join(ROOT, 'stubs'))
import server

LAUNCHER = os.path.join(ROOT, 'src', 'bin', 'Debug', 'net48', 'WHLauncher.exe')
GAME = os.path.join(ROOT, 'stubs', 'bin', 'Debug', 'net48', 'WHOffice.exe')
PART = 64 << 10
PIECE = 16 << 20
X, Y, Z = (os.urandom(PART) for _ in range(3))
V1 = {'data/a.pak': X + Y, 'b.pak': X}


def read(path):
    with open(path, 'rb') as f: return f.read()


def tree(folder):
    return {os.path.relpath(os.path.join(top, n), folder): read(os.path.join(top, n)) for top, _, names in os.walk(folder) for n in names}


class Recorder(server.Handler):
    def do_GET(self):
        self.server.seen.append((self.path.split('?')[0], self.headers.get('Range')))
        super().do_GET()


class IgnoresRange(Recorder):
    def do_GET(self):
        del self.headers['Range']
        super().do_GET()


class DropsMidway(Recorder):
    """Sends half of the first range of a part larger than a piece, then closes the connection."""
    def do_GET(self):
        body = self.server.site.get(self.path.split('?')[0], b'')
        if len(body) <= PIECE or not self.headers['Range'].startswith('bytes=0-'): return super().do_GET()
        self.server.seen.append((self.path.split('?')[0], self.headers['Range']))
        self.send_response(206)
        self.send_header('Content-Range', 'bytes 0-%d/%d' % (PIECE - 1, len(body)))
        self.send_header('Content-Length', str(PIECE))
        self.end_headers()
        self.wfile.write(body[:PIECE // 2])
        self.close_connection = True


class Lab:
    def __init__(self, tmp):
        self.tmp, self.home, self.game = tmp, tmp / 'WHOffice', tmp / 'game'
        self.app = self.home / 'App'
        self.httpd = server.serve({}, 0, Recorder)
        self.httpd.seen = []
        threading.Thread(target=self.httpd.serve_forever, daemon=True).start()

    def publish(self, files, version='1', launcher=None, part_size=PART):
        shutil.rmtree(self.game, ignore_errors=True)
        for rel, data in dict(files, **{'WHOffice.exe': read(GAME)}).items():
            (self.game / rel).parent.mkdir(parents=True, exist_ok=True)
            (self.game / rel).write_bytes(data)
        self.httpd.site = server.publish(str(self.game), version, launcher, part_size)

    def edit(self, change):
        latest = json.loads(self.httpd.site['/latest.json'])
        change(latest)
        self.httpd.site['/latest.json'] = json.dumps(latest).encode()

    def stop(self):
        self.httpd.shutdown()
        self.httpd.server_close()

    def launch(self, *args):
        del self.httpd.seen[:]
        env = dict(os.environ, XDG_DATA_HOME=str(self.tmp), WHOFFICE_URL='http://127.0.0.1:%d' % self.httpd.server_address[1])
        return subprocess.Popen(['mono', LAUNCHER] + list(args), env=env, stdout=subprocess.PIPE, text=True)

    def run(self, *args):
        return self.launch(*args).communicate(timeout=120)[0]

    def blobs(self):
        return [p for p, _ in self.httpd.seen if p.startswith('/blobs/')]

    def installed(self):
        return read(self.home / 'installed.json')


@pytest.fixture
def lab(tmp_path):
    lab = Lab(tmp_path)
    yield lab
    lab.stop()


def test_fresh_install(lab):
    lab.publish(V1)
    assert lab.run('a', 'b c') == 'arg: a\narg: b c\ncwd: %s\n' % lab.app
    assert tree(lab.app) == tree(lab.game)
    assert lab.installed() == lab.httpd.site['/latest.json']
    assert not (lab.home / 'Download').exists()
    assert read(lab.home / 'WH Office.exe') == read(LAUNCHER)
    assert len(lab.blobs()) == len(set(lab.blobs())) == 3  # the exe, X and Y


def test_update_fetches_only_changed_files(lab):
    lab.publish(V1)
    lab.run()
    lab.publish({'data/a.pak': X + Z, 'c.pak': Y + Z}, '2')
    lab.run()
    changed = [f for f in json.loads(lab.installed())['files'] if f['path'] != 'WHOffice.exe']
    assert sorted(lab.blobs()) == sorted({'/blobs/' + h for f in changed for h in f['parts']})
    assert tree(lab.app) == tree(lab.game)
    assert lab.installed() == lab.httpd.site['/latest.json']


def test_up_to_date_run_fetches_no_blob(lab):
    lab.publish(V1)
    lab.run()
    assert lab.run('x') == 'arg: x\ncwd: %s\n' % lab.app
    assert [p for p, _ in lab.httpd.seen] == ['/latest.json']


def damage_blob(lab):
    lab.httpd.site['/blobs/' + server.sha(Z)] = Y


def escape(lab):
    lab.edit(lambda latest: latest['files'].append(dict(latest['files'][0], path='../x')))


def wrong_file_hash(lab):
    lab.edit(lambda latest: latest['files'][-1].update(sha256='0' * 64))


@pytest.mark.parametrize('fault', [Lab.stop, damage_blob, escape, wrong_file_hash])
def test_failed_update_starts_existing_install(lab, fault):
    lab.publish(V1)
    lab.run()
    before = lab.installed()
    lab.publish({'data/a.pak': X + Z, 'b.pak': X}, '2')
    fault(lab)
    assert lab.run('a') == 'arg: a\ncwd: %s\n' % lab.app
    assert lab.installed() == before
    assert read(lab.app / 'data' / 'a.pak') == X + Y
    assert not (lab.home / 'x').exists()
    assert 'update failed' in (lab.home / 'launcher.log').read_text()


def test_failed_first_install_keeps_warning_up(lab):
    lab.stop()
    p = lab.launch()
    log = lab.home / 'launcher.log'
    for _ in range(60):
        if log.exists() and 'update failed' in log.read_text(): break
        time.sleep(0.5)
    time.sleep(2)
    assert p.poll() is None
    p.kill()
    assert p.communicate()[0] == ''
    assert not (lab.app / 'WHOffice.exe').exists()


@pytest.mark.parametrize('handler, ranges', [
    (Recorder, ['bytes=0-16777215', 'bytes=16777216-33554431']),
    (IgnoresRange, [None]),
    (DropsMidway, ['bytes=0-16777215', 'bytes=8388608-25165823'])])
def test_large_part_arrives_in_ranges(lab, handler, ranges):
    lab.httpd.RequestHandlerClass = handler
    lab.publish({'big.pak': os.urandom(PIECE + PART)}, part_size=2 * PIECE)
    big = '/blobs/' + server.sha(read(lab.game / 'big.pak'))
    lab.run()
    assert [r for p, r in lab.httpd.seen if p == big] == ranges
    assert tree(lab.app) == tree(lab.game)


@pytest.mark.parametrize('tampered', [False, True])
def test_self_update(lab, tampered):
    served = lab.tmp / 'served.exe'
    served.write_bytes(os.urandom(1000))
    lab.publish(V1, launcher=str(served))
    if tampered: lab.httpd.site['/WHOfficeLauncher.exe'] = b'tampered'
    lab.run()
    assert read(lab.home / 'WH Office.exe') == read(LAUNCHER if tampered else served)
    assert tree(lab.app) == tree(lab.game)


def test_running_game_skips_update(lab):
    lab.publish(V1)
    lab.run()
    shutil.copy('/bin/sleep', lab.tmp / 'WHOffice-Win64-Shipping')
    game = subprocess.Popen([str(lab.tmp / 'WHOffice-Win64-Shipping'), '60'])
    try: assert lab.run() == 'cwd: %s\n' % lab.app
    finally: game.kill()
    assert lab.httpd.seen == []
