PRELOAD = stubs/ptymodem.so

$(PRELOAD): stubs/ptymodem.c
	gcc -shared -fPIC -o $@ $< -ldl

test: $(PRELOAD)
	LD_PRELOAD=$(CURDIR)/$(PRELOAD) xvfb-run -a dotnet test tests

example: $(PRELOAD)
	dotnet build -v q example
	LD_PRELOAD=$(CURDIR)/$(PRELOAD) mono example/bin/Debug/net48/Example.exe $(PORT)

.PHONY: test example
