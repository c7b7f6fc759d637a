# Entry point of the LuxCore render runtime stand-in (stubs/LuxCoreController). The runtime's
# python3 is that stand-in program: it recognises this script by its file name and carries out
# what the script is asked (see stubs/LuxCoreController/Program.cs). There is no Python code here.
