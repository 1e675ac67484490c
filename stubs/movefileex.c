/* Stand-in for kernel32's MoveFileEx, which Mono lacks; App.config's dllmap sends the call here.
   There is no reboot here to delete the file at, so it does nothing and reports success. */
int MoveFileEx( const void *existingFileName, const void *newFileName, int flags ) {
	return 1;
}
