// The story that InkWrapper plays. A line's first tag tells MainScript.CheckTag what to do with it.
// Time and Date lines hold only the new value, which rolls in with the next line shown. The first
// line after each choice (after any Time or Date lines) carries the setting, as Load expects.

A voice hums somewhere far away.
7:30 am #Time
Mon, Jan 9th #Date
The hum swells, #Glue
and breaks into a song. #Glue
You know this song, but not from where.
Everything turns bright. #White
Then dim. #Dark
A red light pulses at the edge of sight. #Red
The colours settle. #Normal
The dream grows darker still. #Dark2
Grass grows around your feet. #Green
Cold blue rain begins to fall. #Blue
The sun breaks through. #Yellow
Pink petals drift past. #Pink
The song asks you to choose.
* [Wake up] -> morning
* [Keep dreaming] -> deeper
* [Follow the song] -> cafe

=== morning ===
Sunlight fills your room. #Day
11:40 pm #Time
The day slips away and the sky turns dark. #Night
Tue, Jan 10th #Date
7:15 am #Time
Morning comes around again. #Day
You hear the song outside your window.
* [Go back to sleep] -> deeper
* [Follow the song] -> cafe

=== deeper ===
Time Unknown #Time
You sink back into the dream. #Dream
The song is louder here.
* [Follow it] -> cafe

=== cafe ===
12:30 pm #Time
Sat, Feb 4th #Date
The song leads you into a small cafe. #Cafe
A girl at the counter is humming it.
* [Ask her about the song] -> home
* [Just listen] -> home

=== home ===
9:05 pm #Time
You walk home under the stars. #Night
The song stays with you.
The End #Credits
Back to the title. #End
-> END
