name = "Community Framework";
publishedid = 1559212036;
