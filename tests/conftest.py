# Starts the site the README's way (./serve --fresh on a free loopback port) once for the tests,
# and gives them a client with its own cookie jar and the site's database.
import os, re, signal, sqlite3, subprocess, time
import pytest, requests

ROOT = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
DB = os.path.join(ROOT, "src", "view", "App_Data", "colloa.db")


@pytest.fixture(scope="session")
def site():
    proc = subprocess.Popen([os.path.join(ROOT, "serve"), "--fresh"], stdout=subprocess.PIPE, text=True, start_new_session=True)
    base = proc.stdout.readline().strip()
    assert base.startswith("http://127.0.0.1:"), base
    for _ in range(240):
        try:
            if requests.get(base + "default.aspx", timeout=60).status_code == 200:
                break
        except requests.ConnectionError:
            pass
        time.sleep(0.5)
    yield base
    os.killpg(proc.pid, signal.SIGTERM)
    proc.wait(timeout=30)


class Client(requests.Session):
    def __init__(self, base):
        super().__init__()
        self.base = base

    def request(self, method, url, *args, **kwargs):
        kwargs.setdefault("timeout", 120)
        return super().request(method, self.base + url, *args, **kwargs)

    def login(self, name="admin", password="admin123"):
        answer = self.post("view/command.aspx?system.login", data={"nameLogin": name, "password": password}).text
        assert answer == "", answer
        return self


@pytest.fixture
def client(site):
    return Client(site)


@pytest.fixture
def admin(site):
    return Client(site).login()


def query(sql, *values):
    with sqlite3.connect(DB) as db:
        return db.execute(sql, values).fetchall()


def body(page):
    """The page without the head and foot views."""
    return page.split("</h1>", 1)[-1].split("</h2>", 1)[-1].replace("</body></html>", "")
