/*
 * Stand-in for the NIRMAN estimation application, which is another product that this machine does
 * not have. The build compiles it into the stand-in package as NIRMAN/NIRMAN.exe: it opens one
 * window titled NIRMAN and runs until that window is closed.
 */
using System.Windows.Forms;

class Nirman {
    static void Main() { Application.Run(new Form { Text = "NIRMAN" }); }
}
