document.title = document.title + " (world script ran)";
