# Photo Time Fixer disables Brotli decoding in its bundled photo reader.
# This one file is installed as both IO/Compress/Brotli.pm and IO/Uncompress/Brotli.pm,
# so loading either module fails and ExifTool reports Brotli data as unsupported.
die "Brotli support is disabled in this photo reader.\n";
