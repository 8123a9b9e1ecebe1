#!/bin/sh
# Part of the stand-in for the access service the launcher talks to: launch script of "culture".
echo launched > "$(dirname "$0")/launched.txt"
