#!/bin/sh
# Installs the stand-in ODBC driver (edi_odbc.cpp): its Debian packages, the build, and its
# registration with unixODBC under both driver names that CsvEdi and ExcelEdi write.
set -e
cd "$(dirname "$0")"
export DEBIAN_FRONTEND=noninteractive
apt-get update -qq
apt-get install -y -qq unixodbc unixodbc-dev odbcinst g++ pkg-config \
    liborcus-dev libixion-dev libboost-dev libxlsxwriter-dev >/dev/null
mkdir -p /usr/local/lib/odbc
g++ -std=c++17 -O2 -shared -fPIC -Wno-deprecated-declarations -o /usr/local/lib/odbc/libediodbc.so edi_odbc.cpp \
    $(pkg-config --cflags --libs liborcus-0.17 liborcus-spreadsheet-model-0.17 libixion-0.17 xlsxwriter)
for name in "Microsoft Access Text Driver (*.txt, *.csv)" "Microsoft Excel Driver (*.xls, *.xlsx, *.xlsm, *.xlsb)"; do
    printf '[%s]\nDescription=Stand-in driver for %s\nDriver=/usr/local/lib/odbc/libediodbc.so\n' "$name" "$name" |
        odbcinst -i -d -r >/dev/null
done
