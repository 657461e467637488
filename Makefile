PRELOAD = stubs/ptymodem.so

$(PRELOAD): stubs/ptymodem.c
	gcc -shared -fPIC -o $@ $< -ldl

test: $(PRELOAD)
	LD_PRELOAD=$(CURDIR)/$(PRELOAD) xvfb-run -a dotnet test tests

.PHONY: test
