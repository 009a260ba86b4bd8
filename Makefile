# Builds the stand-in in stubs/, the library and its tests or example, and runs them under Mono
# with the stand-in preloaded.
STUB := $(CURDIR)/stubs/libkernel32.so
RUN := LD_PRELOAD=$(STUB)

.PHONY: test example

$(STUB): stubs/kernel32.c
	cc -shared -fPIC -O2 -o $@ $< -lrt -lpthread

test: $(STUB)
	$(RUN) dotnet test tests

example: $(STUB)
	dotnet build example -v q -nologo -clp:ErrorsOnly
	$(RUN) mono example/bin/Debug/net48/Example.exe $(ARGS)
