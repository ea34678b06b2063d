#!/usr/bin/env bash
# Stand-in for the Windows font folder: links Debian's metric-compatible fonts (fonts-liberation,
# fonts-crosextra-carlito, fonts-crosextra-caladea) into ~/.fonts under the Windows file names that
# LocalEditorFonts reads (Environment.SpecialFolder.Fonts is ~/.fonts on Linux). Verdana and Aptos
# have no stand-in.
set -eu
mkdir -p "$HOME/.fonts"
while read -r windows debian; do
  if [ -f "$debian" ]; then ln -sf "$debian" "$HOME/.fonts/$windows"; fi
done <<'LIST'
arial.ttf /usr/share/fonts/truetype/liberation/LiberationSans-Regular.ttf
arialbd.ttf /usr/share/fonts/truetype/liberation/LiberationSans-Bold.ttf
ariali.ttf /usr/share/fonts/truetype/liberation/LiberationSans-Italic.ttf
arialbi.ttf /usr/share/fonts/truetype/liberation/LiberationSans-BoldItalic.ttf
times.ttf /usr/share/fonts/truetype/liberation/LiberationSerif-Regular.ttf
timesbd.ttf /usr/share/fonts/truetype/liberation/LiberationSerif-Bold.ttf
timesi.ttf /usr/share/fonts/truetype/liberation/LiberationSerif-Italic.ttf
timesbi.ttf /usr/share/fonts/truetype/liberation/LiberationSerif-BoldItalic.ttf
calibri.ttf /usr/share/fonts/truetype/crosextra/Carlito-Regular.ttf
calibrib.ttf /usr/share/fonts/truetype/crosextra/Carlito-Bold.ttf
calibrii.ttf /usr/share/fonts/truetype/crosextra/Carlito-Italic.ttf
calibriz.ttf /usr/share/fonts/truetype/crosextra/Carlito-BoldItalic.ttf
cambriab.ttf /usr/share/fonts/truetype/crosextra/Caladea-Bold.ttf
cambriai.ttf /usr/share/fonts/truetype/crosextra/Caladea-Italic.ttf
cambriaz.ttf /usr/share/fonts/truetype/crosextra/Caladea-BoldItalic.ttf
LIST
