# Ponte_A3 fora do Windows: substitutos de stubs/ compilados com gcc e o programa rodando no Mono.
PROJETO = src/Ponte_TORREZO/ponte_A3
STUBS = stubs/bin/libMP2032.so stubs/bin/libwinspool.Drv.so
export LD_LIBRARY_PATH := $(CURDIR)/stubs/bin
export PONTE_IMPRESSORAS ?= $(CURDIR)/impressoras

test: $(STUBS)
	dotnet test tests/Ponte_A3.Tests

run: $(STUBS)
	dotnet build $(PROJETO)
	mkdir -p $(PONTE_IMPRESSORAS)
	mono $(PROJETO)/bin/Debug/net48/Ponte_A3.exe

stubs/bin/lib%.so: stubs/%.c
	mkdir -p stubs/bin
	gcc -shared -fPIC -o $@ $<

.PHONY: test run
