/*
 * Reads the firmware version from a board attached to a serial port and, when the installer holds
 * a newer image, flashes it with avrdude. Main takes the port name from a settings file one
 * directory up, opens that port at 57600 baud, sends a version query and takes a two-character
 * version from the reply. It compares that number with the first line of currentVersion.txt and
 * runs avrdude.exe on the same port only when the board's version is lower. Failures while talking
 * to the board or flashing end through errorExit.
 */
using System;
using System.IO.Ports;
using System.IO;
using System.Threading;
using System.Diagnostics;

namespace UpdateFirmware
{
    class Program
    {
        /// <summary>
        /// Shows the support message in red and blocks on Console.Read before exiting with code 1,
        /// so callers can treat it as never returning.
        /// </summary>
        private static void errorExit()
        {
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine("\nContact SelmetoBot Support\n\nPress any key to continue .....");
            Console.Read();
            Environment.Exit(1);
        }

        static void Main(string[] args)
        {
            SerialPort serialPort = new SerialPort();
            string input = "";
            string ver = "";
            string comPort = "";
            bool comPortFound = false;

            try
            {
                var lines = File.ReadAllLines("..\\settings.ini");

                foreach (var line in lines)
                {
                    // Only the first line starting with Com is used; the port name is the text
                    // after its first colon and before any second one, so Com:COM3 gives COM3.
                    if (line.StartsWith("Com"))
                    {
                        comPort = (line.Split(':')[1]);
                        comPortFound = true;
                        break;
                    }
                }


                
            }
            catch (Exception e)
            {
                Console.WriteLine("Error: Problem with Settings file");
            }

            // Neither a missing file nor a missing Com line stops the program here; it goes on
            // with an empty port name, and the failure to open the port is caught below and ends
            // through errorExit.
            if (!comPortFound)
            {
                Console.WriteLine("Error: Could not find Serial Port");
            }
            
            

           
                try
                {

                    serialPort.BaudRate = 57600;
                    serialPort.PortName = comPort;
                    serialPort.Open();
                    if (serialPort.IsOpen)
                    {
                        Console.WriteLine("Port Open");
                        
                                          
                        do
                        {
                            // Sends the version query; the loop repeats it until a reply begins
                            // with N, and each attempt has its own 5-second limit.
                            serialPort.Write("X.N.0.0.0.0.0.0.");
                            // Waits until at least 10 bytes are buffered before reading, so a
                            // single ReadExisting call is expected to hold the whole reply; with
                            // no reply it gives up after 5 seconds as a board not connected.
                            int waited = 0;
                            while (serialPort.BytesToRead < 10)
                            {
                                if (++waited > 50)
                                    throw new TimeoutException();
                                System.Threading.Thread.Sleep(100);
                            }
                            input = serialPort.ReadExisting();
                            Console.WriteLine(input);
                        } while (input.Substring(0, 1) != "N");

                        // The version is the two characters after the N, so a reply starting N07
                        // gives 07.
                        ver = input.Substring(1, 2);
                        Console.WriteLine("Version of the Firmware is " + ver);

                    }
                
                else
                    Console.WriteLine("Problem Opening the port");
                // The port is closed before avrdude runs, since avrdude has to open the same port
                // itself.
                serialPort.Close();
            }
            catch (Exception e)
            {
                Console.WriteLine("Error: SelmetoBot not connected");
                errorExit();
                
            }


           


            var versionLines = File.ReadAllLines("currentVersion.txt");
            Console.WriteLine("Firmware in the installer is " + versionLines[0]);
            // Compares as numbers, so a board at 07 against an installer at 08 gives 7 < 8 and
            // flashing goes ahead; equal or higher board versions skip it.
            if (Convert.ToInt16(ver) < Convert.ToInt16(versionLines[0]))
            {
                 // avrdude.exe, its config and the hex image are looked up in the working
                 // directory, unlike settings.ini, which is read from the parent directory.
                 if (!File.Exists("avrdude.exe")) 
                    {
                    Console.WriteLine("Cant find avrdude.exe");
                    errorExit();
                }
                if (!File.Exists("avrdude.conf"))
                    {
                        Console.WriteLine("Cant find avrdude.conf");
                        errorExit();
                    }
                if (!File.Exists("selmetobot.hex"))
                    {
                        Console.WriteLine("Cant find selmetobot.hex");
                        errorExit();
                    }
                    
                try
                {
                    ProcessStartInfo startInfo = new ProcessStartInfo();

                    startInfo.CreateNoWindow = false;
                    startInfo.UseShellExecute = false;
                    startInfo.FileName = "avrdude.exe";
                    startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    // Writes selmetobot.hex to the flash of an ATmega328P over the stk500v1
                    // protocol at 57600 baud, on the port named in the settings file.
                    startInfo.Arguments = "-p atmega328p -cstk500v1 -P" + comPort + " -b57600 -Uflash:w:selmetobot.hex";

                    Process pr = Process.Start(startInfo);

                    pr.WaitForExit();
                    // avrdude's exit code decides the outcome: zero is reported as complete, and
                    // anything else ends through errorExit.
                    if (pr.ExitCode == 0)
                    { Console.WriteLine("Flashing complete"); }
                    else
                    {
                        Console.WriteLine("AvrDude exited with error code " + pr.ExitCode);
                        errorExit();
                    }
                    
                }
                catch (Exception e)
                {
                    // Prints the whole exception, for example when avrdude.exe cannot be started.
                    Console.WriteLine(e);
                    errorExit();
                }

            }
            else
                Console.WriteLine("Firmware already up to date");

            
            



        }
    }
}
