<?xml version="1.0" encoding="utf-8"?>
<!-- A book's table of contents: one TocEntry for each node, nested as the book's contents are. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform"
                xmlns:ait="http://www.authorit.com/xml/authorit" xmlns:aic="urn:aic"
                exclude-result-prefixes="ait aic">
  <xsl:template match="/ait:ContentsNodes">
    <CatapultToc Version="1">
      <xsl:apply-templates select="ait:Node"/>
    </CatapultToc>
  </xsl:template>

  <xsl:template match="ait:Node">
    <xsl:variable name="title" select="aic:GetTopicTitle(string(@id))"/>
    <TocEntry Title="{aic:WrapTOCVariables($title)}">
      <!-- Only objects with an output path have a link. -->
      <xsl:if test="$title != ''">
        <xsl:attribute name="Link"><xsl:value-of select="aic:GetContentLink(string(@id))"/></xsl:attribute>
      </xsl:if>
      <xsl:apply-templates select="ait:ChildNodes/ait:Node"/>
    </TocEntry>
  </xsl:template>
</xsl:stylesheet>
