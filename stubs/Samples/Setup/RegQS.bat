#!/bin/sh
# Stand-in for the installed samples' register batch: leaves RegQS.ran beside itself, holding the
# samples folder that it was given.
echo "$1" > "$(dirname "$0")/RegQS.ran"
