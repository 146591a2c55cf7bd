#!/bin/sh
# Stand-in for the ultrasound analysis program that SegService starts and stops: it only stays
# running until it is stopped, and analyses nothing.
echo "analysis stand-in started (pid $$)"
exec sleep 2147483647
