#!/bin/sh
# Stand-in wrapper for the PDF converter that Cls_CrearPdf runs (VRutaAplicacionPdf): Debian's
# wkhtmltopdf with the library's own arguments, plus --enable-local-file-access, without which it
# blocks the local QR image and exits 1; QT_QPA_PLATFORM=offscreen lets it run with no display.
QT_QPA_PLATFORM=${QT_QPA_PLATFORM:-offscreen}
export QT_QPA_PLATFORM
exec wkhtmltopdf --quiet --enable-local-file-access "$@"
