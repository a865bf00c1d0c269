# ZBackup build: the native stand-ins (gcc), the program and the SQL Server stand-in (dotnet), the tests.
SHELL := /bin/bash
ARCH := $(shell uname -m)
NATIVE := build/native
SQLSERVER := stubs/SqlServer/bin/Debug/net48/SqlServer.exe
export LD_LIBRARY_PATH := $(CURDIR)/$(NATIVE):/usr/lib/$(ARCH)-linux-gnu/odbc
export ODBCSYSINI := $(CURDIR)/stubs
export PATH := $(CURDIR)/stubs/native:$(PATH)

all: native
	dotnet build src/ZBackup.csproj
	dotnet build stubs/SqlServer/SqlServer.csproj

native:
	mkdir -p $(NATIVE)
	gcc -shared -fPIC -O2 -o $(NATIVE)/libkernel32.so stubs/native/kernel32.c -ldl
	gcc -shared -fPIC -O2 -o $(NATIVE)/msodbcsql17.dll stubs/native/msodbcsql17.c -lodbc

# Runs the tests against the SQL Server stand-in on port 1433, in a virtual display.
test: all
	mono $(SQLSERVER) 1433 & pid=$$!; \
	for i in $$(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/1433) 2>/dev/null && break; sleep 0.2; done; \
	xvfb-run -a -s -noreset dotnet test tests/ZBackup.Tests; rc=$$?; kill $$pid; exit $$rc

.PHONY: all native test
