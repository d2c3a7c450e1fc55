/*
 * Holds a 60-by-20 character grid built from a flat string and prints it with borders and a side
 * box that shows the player's own character. FromString fills the grid row by row. Draw reads each
 * cell through GetCharAt, builds the whole frame as one string, then clears and rewrites the
 * console.
 */
using System;

namespace Snake_Multiplayer_Client
{
    class Map
    {
        private char[,] points = new char[60, 20];

        private Map(char[,] newPoints)
        {
            points = newPoints;
        }

        public static Map FromString(string input)
        {
            char[,] newPoints = new char[60, 20];
            for (int i = 0; i < input.Length; i++)
            {
                // Cells are filled row by row: index 125 gives x 5, y 2, and cells past the end of
                // a short input stay '\0'.
                int x = i % 60;
                int y = i / 60;
                newPoints[x, y] = input[i];
            }
            return new Map(newPoints);
        }

        public char GetCharAt(Point point)
        {
            return points[point.X, point.Y];
        }

        public void Draw(char avatar)
        {
            string content = "";
            for (int y = 0; y < 20; y++)
            {
                for (int x = 0; x < 60; x++)
                {
                    content += GetCharAt(new Point(x, y)).ToString();
                }
                // Rows 8 to 12 add a box to the right of the map, with the avatar in the middle of
                // row 10.
                if (y == 8 || y == 12)
                {
                    content += "#     #######\r\n";
                }
                else if (y == 9 || y == 11)
                {
                    content += "#     #     #\r\n";
                }
                else if (y == 10)
                {
                    content += "#     #  " + avatar.ToString() + "  #\r\n";
                }
                else
                {
                    content += "#\r\n";
                }
            }
            // The bottom border has 61 marks, covering the 60 map columns plus the right border
            // column.
            for (int i = 0; i < 61; i++)
            {
                content += "#";
            }
            Console.Clear();
            Console.WriteLine(content);
        }
    }
}
