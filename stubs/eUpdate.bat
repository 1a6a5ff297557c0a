#!/bin/sh
# Stand-in for the user's update script eUpdate.bat: it updates nothing and only prints the
# MAC that the program hands it as its first argument.
echo "eUpdate: update $1"
