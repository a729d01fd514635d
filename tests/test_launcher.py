"""Each test runs the launcher from a copy of build/ in tmp_path, as a process group ended when it is done."""
import os
import shutil
import signal
import subprocess
import sys
import time

import pytest

BUILD = os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "build")
# Without the stubs on PYTHONPATH, winsound is missing and VerifyPython fails.
UNCHECKED = {k: v for k, v in os.environ.items() if k != "PYTHONPATH"}


@pytest.fixture
def app(tmp_path):
    root = tmp_path / "app"
    shutil.copytree(BUILD, root)
    started = []

    def run(*args, env=None):
        with open(tmp_path / "out.txt", "w") as out:
            started.append(subprocess.Popen(["mono", "Launcher.exe", *args], cwd=root, env=env, stdout=out,
                                            start_new_session=True))
        return started[-1]

    def output():
        return (tmp_path / "out.txt").read_text()

    def served():
        """The stand-in server's output: the mode it was started in."""
        for _ in range(100):
            if output():
                break
            time.sleep(0.1)
        return output().split()

    run.root, run.output, run.served = root, output, served
    yield run
    for process in started:
        try:
            os.killpg(process.pid, signal.SIGKILL)
        except ProcessLookupError:
            pass


def stays_up(process):
    with pytest.raises(subprocess.TimeoutExpired):
        process.wait(5)


def test_unknown_mode_exits_and_starts_nothing(app):
    process = app("bogus")
    assert process.wait(10) == 0
    with pytest.raises(ProcessLookupError):
        os.killpg(process.pid, 0)


def test_launch_closes_splash_once_main_window_is_up(app):
    assert app().wait(30) == 0
    assert app.served() == ["launch"]


def test_launch_stays_on_splash_while_no_main_window(app):
    (app.root / "serve.py").write_text("")
    stays_up(app())


def quoted_first_line(root):
    (root / "python.txt").write_text('"%s"\n/nowhere/python3\n' % sys.executable)


def runtime_link(root):
    (root / "runtime").mkdir()
    (root / "runtime" / "pythonw.exe").symlink_to(sys.executable)


def no_python(root):
    (root / "python.txt").unlink()


def not_executable(root):
    (root / "runtime").mkdir()
    (root / "runtime" / "pythonw.exe").write_text("")


@pytest.mark.parametrize("setup, env", [
    (None, None),
    (quoted_first_line, None),
    (runtime_link, UNCHECKED),  # before python.txt, which fails the check here
])
def test_mode_starts_server_and_exits(app, setup, env):
    if setup:
        setup(app.root)
    assert app("voice", env=env).wait(10) == 0
    assert app.served() == ["voice"]


@pytest.mark.parametrize("setup, env", [(no_python, None), (None, UNCHECKED), (not_executable, None)])
def test_no_usable_python_waits_on_message_and_starts_nothing(app, setup, env):
    if setup:
        setup(app.root)
    stays_up(app("voice", env=env))
    assert app.output() == ""
