@echo off
rem Part of the stand-in for the access service the launcher talks to: launch script of "sample-pack".
echo sample-pack launched> "%~dp0launched.txt"
