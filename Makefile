# Builds PanPad, the stand-in terminal and the modem-lines stand-in, and runs the tests.
MODEM_LINES = stubs/modem-lines.so

build: $(MODEM_LINES)
	dotnet build stubs/Terminal/Terminal.csproj

test: $(MODEM_LINES)
	LD_PRELOAD=$(CURDIR)/$(MODEM_LINES) dotnet test tests/PanPad.Tests.csproj

$(MODEM_LINES): stubs/modem-lines.c
	gcc -shared -fPIC -Wall -o $@ $< -ldl

.PHONY: build test
