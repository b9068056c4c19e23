# Stand-in for the silent install script that the update server serves: the service writes it as
# startup2.bat in its root folder and runs it; it leaves a trace in the working folder and ends.
echo "installed $(date)" > update-installed.txt
echo "install: done"
