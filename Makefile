# `make` builds the launcher and the stand-ins, `make test` also runs every test (under Xvfb, with a
# window manager that puts the launcher in front), `make run` starts the launcher with the stand-ins.
NATIVE := build/native
LAUNCHER := src/bin/Debug/net48/TMVFANMP.exe
export MONO_IOMAP := all
export LD_LIBRARY_PATH := $(CURDIR)/$(NATIVE)$(if $(LD_LIBRARY_PATH),:$(LD_LIBRARY_PATH))
# Where the Discord client and the stand-in meet (discord-ipc-0)
export XDG_RUNTIME_DIR ?= /tmp

all: $(NATIVE)/libkernel32.so $(NATIVE)/libxinput1_4.so
	dotnet build src/TMVFANMP.csproj
	dotnet build stubs/game/game.csproj
	dotnet build stubs/discord/discord.csproj

$(NATIVE)/libkernel32.so: stubs/kernel32/kernel32.c
	mkdir -p $(NATIVE) && gcc -shared -fPIC -O2 -o $@ $<
$(NATIVE)/libxinput1_4.so: stubs/xinput/xinput.c
	mkdir -p $(NATIVE) && gcc -shared -fPIC -O2 -o $@ $<

test: all
	xvfb-run -a -s "-screen 0 1280x800x24" sh -c "matchbox-window-manager -use_titlebar no & dotnet test tests"

run: all
	stubs/discord/bin/discord-standin & trap "kill $$!" EXIT; mono $(LAUNCHER)

.PHONY: all test run
