/* Stand-in for the game, ROS_Proto.exe (a Unity game, not rebuilt here). Built as a native
   program named ROS_Proto.exe beside the launcher, so that under Mono the launcher's
   Process.GetProcessesByName("ROS_Proto") sees it while it runs. It writes the arguments it was
   started with, one a line, to ros_proto_args.txt in its working folder, then runs until it is
   ended. */
#include <stdio.h>
#include <unistd.h>

int main(int argc, char **argv)
{
    FILE *f = fopen("ros_proto_args.tmp", "w");
    if (!f) return 1;
    for (int i = 1; i < argc; i++) fprintf(f, "%s\n", argv[i]);
    fclose(f);
    rename("ros_proto_args.tmp", "ros_proto_args.txt");
    for (;;) pause();
}
