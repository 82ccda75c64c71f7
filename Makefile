# Builds the readers' stand-ins (stubs/) and the program, runs the tests, and starts the program
# with the stand-ins.
export LD_LIBRARY_PATH := $(CURDIR)/stubs:$(LD_LIBRARY_PATH)
export MONO_IOMAP := all

STUBS = stubs/libOTPTool1.so stubs/libOTPTool2.so stubs/libwinscard.so

test: $(STUBS)
	xvfb-run -a -s "-screen 0 1024x768x24" dotnet test tests

run: $(STUBS)
	dotnet build src
	mono src/bin/Debug/net48/OTPTool.exe

stubs/lib%.so: stubs/%.c stubs/stub.c stubs/stub.h
	gcc -shared -fPIC -Wall -o $@ $< stubs/stub.c

.PHONY: test run
