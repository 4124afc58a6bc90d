// Placeholder for modernizr.js: nothing in the web client calls Modernizr.
