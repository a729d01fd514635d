# Builds the launcher into build/, its install folder, with the stand-ins from stubs/ beside it.
export MONO_IOMAP = all
export PYTHONPATH = $(CURDIR)/stubs

all: build/Launcher.exe build/libuser32.so build/serve.py build/version.txt build/python.txt

build/Launcher.exe: src/Launcher.cs
	mkdir -p build
	mcs -sdk:4.8 -target:winexe -r:System.Windows.Forms.dll -r:System.Drawing.dll -out:$@ $<

build/libuser32.so: stubs/user32.c
	mkdir -p build
	cc -shared -fPIC -o $@ $< -lX11

build/serve.py: stubs/serve.py
build/version.txt: version.txt
build/serve.py build/version.txt:
	mkdir -p build
	cp $< $@

# The interpreter that python3 runs here, by its real path.
build/python.txt:
	mkdir -p build
	python3 -c 'import sys; print(sys.executable)' > $@

test: all
	xvfb-run -a python3 -m pytest -q tests

run: all
	mono build/Launcher.exe $(MODE)

.PHONY: all test run
